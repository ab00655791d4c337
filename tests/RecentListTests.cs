/*
 * Checks how the manager keeps recently opened sessions in two lists, one for hosts and one for
 * recordings. Host entries are newest first. Both lists are saved to the per-test configuration
 * file, which a fresh RemoteControlSessionManager reads back. The lists follow removals and edits
 * made to the stored list, and are cut to MaximumListSize. Counting RecentListChanged shows that
 * these changes are announced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Proxy.Mono.Utility.PrxConfig;
using Xunit;

namespace Proxy.Mono.Master.CommonMaster.Tests
{
    /// <summary>
    /// The recent list.
    /// </summary>
    public class RecentListTests : SessionTest
    {
        [Fact]
        public void RecentListIsNewestFirstSurvivesRestartAndIsTrimmed()
        {
            Gateway.AddHost("pc2", "Lab PC", "admin", "secret", null);
            Gateway.AddRecording("rec1", "Demo", "admin", "secret", null, 1000);
            int changes = 0;
            Manager.RecentListChanged += (sender, e) => changes++;
            string first = Open().SessionKey;
            string second = Open(HostUrl.Replace("pc1", "pc2")).SessionKey;
            string recordingUrl = "wpi://gw/?gatewayspecifier=gw&gatewayprotocol=WS&sessionkey=rec1&username=admin";
            string recording = Open(recordingUrl).SessionKey;

            Assert.Equal(new[] { second, first }, Manager.GetRecentRemoteControlSessions());
            Assert.Equal(new[] { recording }, Manager.GetRecordingSessions());
            // Three opens are each expected to announce at least one change, so the count is a
            // lower bound rather than an exact number.
            Assert.True(changes >= 3);

            // A second manager on the same Global.Handler loads what the first one saved. Its
            // order is not asserted, so the keys are sorted before comparing.
            RemoteControlSessionManager restarted = new RemoteControlSessionManager();
            Assert.Equal(new[] { first, second }, restarted.GetRecentRemoteControlSessions().OrderBy(k => k));
            Assert.Equal("Office PC", restarted[first].Hostname);
            Assert.Equal(new[] { recording }, restarted.GetRecordingSessions());

            changes = 0;
            // Removing an entry raises exactly one change and is saved at once, as the new manager
            // below shows.
            Manager.RemoveRecentSession(first);
            Assert.Equal(new[] { second }, Manager.GetRecentRemoteControlSessions());
            Assert.Equal(1, changes);
            Assert.Equal(new[] { second }, new RemoteControlSessionManager().GetRecentRemoteControlSessions());

            // The config editor deletes the recording: the next refresh drops it, and the save keeps it out.
            List<Dictionary<string, string>> stored;
            // The stored list holds one dictionary per session, and its key entry is the session
            // key. Writing the list back without the recording changes the configuration behind
            // the manager.
            Global.Handler.GetValue("RecentRemoteControlSessions", out stored);
            Global.Handler.SetValue("RecentRemoteControlSessions", stored.Where(s => s["key"] != recording).ToList());
            // The next open refreshes from the stored list, so the recording is dropped both in
            // memory and in what gets saved.
            Open(HostUrl.Replace("pc1", "pc2"));
            Assert.Empty(Manager.GetRecordingSessions());
            Assert.Empty(new RemoteControlSessionManager().GetRecordingSessions());
            Open(recordingUrl);

            Open();
            // With no further open, each list is cut to one entry, its newest. The recording list
            // is trimmed on its own.
            GeneralSettings.Instance.MaximumListSize = 1;
            Assert.Equal(new[] { first }, Manager.GetRecentRemoteControlSessions());
            Assert.Equal(new[] { recording }, Manager.GetRecordingSessions());
        }
    }
}
