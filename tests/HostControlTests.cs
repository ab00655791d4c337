using System;
using Proxy.Mono.ClientSDK.EvvorioRC;
using Proxy.Mono.StandIn;
using Xunit;

namespace Proxy.Mono.Master.CommonMaster.Tests
{
    /// <summary>
    /// Host controls, clipboard sharing and playback.
    /// </summary>
    public class HostControlTests : SessionTest
    {
        /// <summary>
        /// Uses sessionkey in place of hostkey, so it opens recording rec1. That recording exists
        /// only once a test adds it; Open stores the password secret for admin at gw.
        /// </summary>
        const string RecordingUrl = "wpi://gw/?gatewayspecifier=gw&gatewayprotocol=WS&sessionkey=rec1&sessionname=Demo&username=admin";

        [Fact]
        public void FirstConnectAppliesSettingsAndRequestsReachTheHost()
        {
            // All three are switched on before Open so that the first connect applies them.
            // Dispose switches them off again for later tests.
            GeneralSettings.Instance.BlankHostScreen = true;
            GeneralSettings.Instance.SuppressHostConsoleInput = true;
            GeneralSettings.Instance.ManageVisualEffects = true;
            Open();
            TestContainer container = Factory.Last;
            Assert.Equal("True", container.Value("BlankHostScreen"));
            Assert.Equal("True", container.Value("SuppressHostConsoleInput"));
            Assert.Equal("True", container.Value("VisualEffectsManaged"));
            Assert.Equal("True", container.Value("HasInputControl"));

            // Each request turns a control off, and the test expects the session to log the new
            // state back into the container.
            container.Blank(false);
            container.Suppress(false);
            container.VisualEffects(false);
            container.InputControl(false);
            Assert.Equal("False", container.Value("BlankHostScreen"));
            Assert.Equal("False", container.Value("SuppressHostConsoleInput"));
            Assert.Equal("False", container.Value("VisualEffectsManaged"));
            Assert.Equal("False", container.Value("HasInputControl"));
            // Giving up input control also puts the container into view-only mode.
            Assert.Equal("True", container.Value("ViewOnlyMode"));
        }

        [Fact]
        public void FirstConnectSettingsOnlyWhereFeaturesAllowAndReconnectKeepsLastChoice()
        {
            // Service features are 4 here instead of the usual 6. With both settings on, the test
            // expects blanking to be applied but console-input suppression to stay False.
            Host.ServiceFeatures = 4;
            GeneralSettings.Instance.BlankHostScreen = true;
            GeneralSettings.Instance.SuppressHostConsoleInput = true;
            Open();
            TestContainer container = Factory.Last;
            Assert.Equal("True", container.Value("BlankHostScreen"));
            Assert.Equal("False", container.Value("SuppressHostConsoleInput"));

            // Blanking is turned off by hand before the drop. After the reconnect the last logged
            // value is still False, so the choice made in the session wins over the setting's
            // True.
            container.Blank(false);
            Host.Drop(unchecked((int)0x80004005));
            container.WaitFor("UpdateReconnectProgress(");
            container.ReconnectNow();
            // Count 2 is needed because the first Connected came from Open and the second comes
            // from the reconnect.
            container.WaitFor("UpdateConnectState(Connected)", 2);
            Assert.Equal("False", container.Value("BlankHostScreen"));
        }

        [Fact]
        public void ViewOnlySessionGetsNoInputControl()
        {
            GeneralSettings.Instance.ManageVisualEffects = true;
            Open(HostUrl + "&viewonly");
            TestContainer container = Factory.Last;
            Assert.True(container.Has("UpdateConnectState(Connected)"));

            // The request is made, yet no HasInputControl=True is ever logged, and visual effects
            // stay unmanaged even though ManageVisualEffects is on.
            container.InputControl(true);
            Assert.False(container.Has("HasInputControl=True"));
            Assert.Equal("False", container.Value("VisualEffectsManaged"));
        }

        [Fact]
        public void ClipboardCopiesBothWaysAndClosesWithTheSession()
        {
            GeneralSettings.Instance.EnableAutoShareClipboard = true;
            Open();
            TestContainer container = Factory.Last;
            Assert.Equal("True", container.Value("IsClipboardConnected"));
            // Assert.Single fails on zero or on several channels, so exactly one channel is open,
            // with auto-share set.
            Assert.True(Assert.Single(Host.ClipboardChannels).AutoShareClipboard);

            // Get copies the host's text into StandInGateway.LocalClipboard and Put copies it
            // back. Both finish within the request.
            Host.ClipboardText = "from host";
            container.GetClipboard();
            Assert.Equal("from host", StandInGateway.LocalClipboard);
            StandInGateway.LocalClipboard = "from here";
            container.PutClipboard();
            Assert.Equal("from here", Host.ClipboardText);
            container.AutoShare(false);
            Assert.False(Host.ClipboardChannels[0].AutoShareClipboard);

            container.RequestDeactivate();
            Assert.Empty(Host.ClipboardChannels);
        }

        [Fact]
        public void ClipboardOnlyWithInputControl()
        {
            Open();
            TestContainer container = Factory.Last;
            container.InputControl(false);
            Host.ClipboardText = "from host";
            StandInGateway.LocalClipboard = "local";

            // Without input control the get is ignored, so the local text stays unchanged.
            container.GetClipboard();
            Assert.Equal("local", StandInGateway.LocalClipboard);

            container.InputControl(true);
            container.GetClipboard();
            Assert.Equal("from host", StandInGateway.LocalClipboard);
        }

        [Fact]
        public void RecordingPlaysSeeksAndChangesSpeed()
        {
            // The recording is 90500 ms long, and the container expects a length of 90: whole
            // seconds, with the half second dropped.
            Gateway.AddRecording("rec1", "Demo", "admin", "secret", null, 90500);
            Open(RecordingUrl);
            TestContainer container = Factory.Last;
            // The host-side connection is kept so its PlaybackSpeed can be read, since the
            // container logs no speed.
            RemoteControlApplication player = Assert.Single(Gateway.FindRecording("rec1").Connections);
            Assert.Equal("True", container.Value("PlaybackMode"));
            Assert.Equal("True", container.Value("ViewOnlyMode"));
            Assert.Equal("90", container.Value("PlaybackSessionLength"));
            Assert.Equal("psStopped", container.Value("PlaybackState"));
            Assert.Single(Manager.GetRecordingSessions());

            container.Play();
            Assert.Equal("psPlaying", container.Value("PlaybackState"));
            container.Speed2x();
            Assert.Equal(2, player.PlaybackSpeed);
            container.SlowSpeed();
            Assert.Equal(0.5, player.PlaybackSpeed);

            // a seek while playing resumes, one while paused does not
            container.Seek(30);
            Assert.Equal("30", container.Value("PlaybackPosition"));
            Assert.Equal("psPlaying", container.Value("PlaybackState"));
            container.Pause();
            container.Seek(10);
            Assert.Equal("10", container.Value("PlaybackPosition"));
            Assert.Equal("psPaused", container.Value("PlaybackState"));
        }

        [Fact]
        public void UnsupportedRecordingShowsAnError()
        {
            // With FormatSupported false the open fails. Only the ShowError call is checked: the
            // exception type is UnsupportedRecordingFormatError and the close button is shown.
            Gateway.AddRecording("rec1", "Demo", "admin", "secret", null, 1000).FormatSupported = false;
            Open(RecordingUrl);

            Assert.True(Factory.Last.Has("ShowError(UnsupportedRecordingFormatError,True)"));
        }
    }
}
