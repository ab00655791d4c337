using System;
using System.Collections.Generic;
using Proxy.Mono.StandIn;
using Xunit;

namespace Proxy.Mono.Master.CommonMaster.Tests
{
    /// <summary>
    /// Opening, signing in, errors, reconnects, host messages, closing and suspend.
    /// </summary>
    public class SessionTests : SessionTest
    {
        // a code that asks for a reconnect, one that needs none, one that cancels auto-reconnect
        const int ReconnectCode = unchecked((int)0x80004005);
        const int NoReconnectCode = -1978858746;
        const int CancelCode = -1073430496;

        [Fact]
        public void HostUrlConnectsWithStoredPasswordOrUrlToken()
        {
            // Open stores the password first, so the session connects without asking for
            // credentials.
            RemoteControlSessionInfo session = Open();
            TestContainer container = Factory.Last;

            Assert.Single(Factory.Containers);
            Assert.True(container.Has("Activate()"));
            // The logged fields are title, detail, busy text and canCancel, so while connecting
            // the gateway name is the title.
            Assert.True(container.Has("ShowProgress(gw,Connecting,Connecting to gateway,True)"));
            Assert.Equal(1, container.Count("UpdateConnectState(Connected)"));
            Assert.Equal(new[] { session.SessionKey }, Manager.GetRecentRemoteControlSessions());
            Assert.Single(Host.Connections);

            Gateway.AddHost("pc2", "Lab PC", null, null, "tok");
            // This URL carries the token in t and gives no username. Host pc2 has no account, so
            // only the token can sign it in.
            Manager.CreateOrFind(new Uri("wpi://gw/?gatewayspecifier=gw&gatewayprotocol=WS&hostkey=pc2&t=tok"));
            Assert.True(Factory.Last.Has("UpdateConnectState(Connected)"));
        }

        [Fact]
        public void SessionByPartsConnectsOnceCredentialsAreGiven()
        {
            // A session built from parts has no credentials yet. It connects only after
            // admin/secret, which matches pc1's account, is given.
            RemoteControlSessionInfo session = Manager.CreateOrFind("WS", "gw", 2303, RemoteControlSessionInfo.ItemTypeEnum.Host, "pc1", "Office PC");
            Factory.Last.AcknowledgeCredentials(true, "admin", "secret", false);

            Assert.True(Factory.Last.Has("Activate()"));
            Assert.True(Factory.Last.Has("UpdateConnectState(Connected)"));
            Assert.Contains(session.SessionKey, Manager.GetRecentRemoteControlSessions());
        }

        [Fact]
        public void RefusedPasswordAsksAndSavesAfterConnect()
        {
            // Without Open no password is stored, so LoadPassword yields an empty one. The host
            // refuses it, and the container is asked, showing the URL's username.
            Manager.CreateOrFind(new Uri(HostUrl));
            TestContainer container = Factory.Last;
            Assert.True(container.Has("AskForCredentials(admin)"));
            Assert.False(container.Has("UpdateConnectState(Connected)"));

            container.AcknowledgeCredentials(true, "admin", "secret", true);

            Assert.True(container.Has("UpdateConnectState(Connected)"));
            // Saved passwords are keyed service/username, here gw/admin.
            Assert.Equal("secret", Factory.Passwords.Stored["gw/admin"]);
        }

        [Fact]
        public void CredentialsWithoutSaveRemoveTheStoredPassword()
        {
            // The stored old password is refused. The new one, given without save, removes the
            // entry instead of replacing it.
            Factory.Passwords.SavePassword("gw", "admin", "old");
            Manager.CreateOrFind(new Uri(HostUrl));
            Factory.Last.AcknowledgeCredentials(true, "admin", "secret", false);

            Assert.True(Factory.Last.Has("UpdateConnectState(Connected)"));
            Assert.False(Factory.Passwords.Stored.ContainsKey("gw/admin"));
        }

        [Fact]
        public void CancelledCredentialsCloseTheSession()
        {
            RemoteControlSessionInfo session = Manager.CreateOrFind(new Uri(HostUrl));
            // Cancelling the prompt deactivates the container, clears RCSession and leaves no
            // connection on the host.
            Factory.Last.AcknowledgeCredentials(false, "", "", false);

            Assert.True(Factory.Last.Has("Deactivate()"));
            Assert.Null(session.RCSession);
            Assert.Empty(Host.Connections);
        }

        [Fact]
        public void RefusedTokenWithSignonInfoAsksForPimCredentials()
        {
            StandInHost host = Gateway.AddHost("pc2", "Lab PC", null, null, "tok");
            host.SignonInfo = new Dictionary<string, string> { { "PIMSignonURL", "https://signon" }, { "PIMSignonCompleteURL", "https://done" }, { "PIMSignonCookie", "c" } };

            // The token stale is refused. Because the host has sign-on info, the session asks for
            // PIM credentials, logged with the PIMSignonURL value, and sets RequiresTokenauth.
            RemoteControlSessionInfo session = Manager.CreateOrFind(new Uri("wpi://gw/?gatewayspecifier=gw&gatewayprotocol=WS&hostkey=pc2&t=stale"));
            Assert.True(Factory.Last.Has("AskForPIMCredentials(https://signon)"));
            Assert.True(session.RequiresTokenauth);

            // The user name [<Token>] makes StandInItem.Accepts compare the password with the
            // host's token.
            Factory.Last.AcknowledgeCredentials(true, "[<Token>]", "tok", false);
            Assert.True(Factory.Last.Has("UpdateConnectState(Connected)"));
        }

        [Fact]
        public void AcceptedCertificateConnectsAndStaysAllowedOnReconnect()
        {
            // The gateway is registered with an untrusted certificate, so a warning comes before
            // connecting. The URL gives no port, and the test expects WSS to reach this gateway on
            // 443.
            StandInGateway secure = StandInGateway.Register("secure", 443, false);
            StandInHost host = secure.AddHost("pc1", "Office PC", "admin", "secret", null);
            // Stored under the gateway specifier secure, since passwords are keyed by gateway and
            // user.
            Factory.Passwords.SavePassword("secure", "admin", "secret");
            RemoteControlSessionInfo session = Manager.CreateOrFind(new Uri("wpi://gw/?gatewayspecifier=secure&gatewayprotocol=WSS&hostkey=pc1&username=admin"));
            TestContainer container = Factory.Last;
            Assert.True(container.Has("CertificateWarning()"));

            container.AcknowledgeCertificate(true);
            Assert.True(container.Has("UpdateConnectState(Connected)"));
            Assert.True(session.Peer.AcceptedCertError);

            host.Drop(ReconnectCode);
            container.WaitFor("UpdateReconnectProgress(Reconnecting in 15 seconds)");
            container.ReconnectNow();
            container.WaitFor("UpdateConnectState(Connected)", 2);
            // There is still only one warning: the acceptance kept in Peer.AcceptedCertError
            // carries over to the reconnect.
            Assert.Equal(1, container.Count("CertificateWarning()"));
        }

        [Fact]
        public void RefusedCertificateDeactivates()
        {
            StandInGateway.Register("secure", 443, false).AddHost("pc1", "Office PC", "admin", "secret", null);
            // SSL without a port also has to reach port 443 for this gateway to be found.
            Manager.CreateOrFind(new Uri("wpi://gw/?gatewayspecifier=secure&gatewayprotocol=SSL&hostkey=pc1"));

            Factory.Last.AcknowledgeCertificate(false);
            Assert.True(Factory.Last.Has("Deactivate()"));
            Assert.False(Factory.Last.Has("UpdateConnectState(Connected)"));
        }

        [Fact]
        public void MissingGatewayShowsErrorAndHostFailureCountsDownToReconnect()
        {
            // No gateway is registered as nowhere. The expected message names port 2303, the port
            // used for WS when the URL gives none.
            Manager.CreateOrFind(new Uri("wpi://gw/?gatewayspecifier=nowhere&gatewayprotocol=WS&hostkey=pc1"));
            Assert.True(Factory.Last.Has("ShowErrorWithReconnect(No gateway at nowhere:2303"));
            Assert.True(Factory.Last.Has("UpdateConnectState(Idle)"));

            Open();
            TestContainer container = Factory.Last;
            // Fail reports a failure and then a disconnect. The test expects the connection gone,
            // the reconnect dialog shown and a countdown starting at 15 seconds.
            Host.Fail(ReconnectCode);
            Assert.Empty(Host.Connections);
            Assert.True(container.Has("ShowErrorWithReconnect(Host failure"));
            container.WaitFor("UpdateReconnectProgress(Reconnecting in 15 seconds)");

            container.ReconnectNow();
            // Count 2, since the first Connected came from Open.
            container.WaitFor("UpdateConnectState(Connected)", 2);
            Assert.Single(Host.Connections);
        }

        [Fact]
        public void QuitDuringCountdownCloses()
        {
            Open();
            TestContainer container = Factory.Last;
            Host.Drop(ReconnectCode);
            container.WaitFor("UpdateReconnectProgress(");

            // Quitting while the countdown runs closes the session. Deactivate may be logged off
            // the test thread, hence WaitFor.
            container.QuitReconnect();
            container.WaitFor("Deactivate()");
            Assert.Empty(Host.Connections);
        }

        [Fact]
        public void DropThatNeedsNoReconnectShowsTheErrorOnly()
        {
            Open();
            // This code leads to a plain ShowError with a close button. No reconnect dialog
            // appears and the container stays active.
            Host.Drop(NoReconnectCode);

            Assert.True(Factory.Last.Has("ShowError(EvvorioNetClientExceptionHRESULT,True)"));
            Assert.False(Factory.Last.Has("ShowErrorWithReconnect("));
            Assert.False(Factory.Last.Has("Deactivate()"));
        }

        [Fact]
        public void FailureThatCancelsAutoReconnectShowsTheDialogWithoutCountdown()
        {
            Open();
            TestContainer container = Factory.Last;
            // This code still brings up the reconnect dialog but starts no countdown.
            Host.Fail(CancelCode);
            Assert.True(container.Has("ShowErrorWithReconnect(Host failure"));

            // with no countdown running, quitting closes at once
            container.QuitReconnect();
            // With no countdown running, Deactivate is logged before QuitReconnect returns, so Has
            // is enough.
            Assert.True(container.Has("Deactivate()"));
            Assert.False(container.Has("UpdateReconnectProgress("));
        }

        [Fact]
        public void HostMessageVersionFeaturesAndPeerReachTheContainer()
        {
            RemoteControlSessionInfo session = Open();
            // SendMessage reaches each live connection. The container gets the title Message From
            // Host, then allowOk, allowDisconnect and waitForConnection in that order, then the
            // text.
            Host.SendMessage("Back in 5", true, false, true);

            TestContainer container = Factory.Last;
            Assert.True(container.Has("ShowHostMessage(Message From Host,True,False,True,Back in 5)"));
            // Version 7.1 and features 6 come from SessionTest's host setup. The peer's display
            // name is the host's name and its address is the gateway specifier.
            Assert.Equal("7.1", container.Value("HostVersion"));
            Assert.Equal("6", container.Value("HostServiceFeatures"));
            Assert.Equal("Office PC", session.Peer.DisplayName);
            Assert.Equal("gw", session.Peer.Address);
        }

        [Fact]
        public void DeactivateRequestClosesAndReopeningConnectsAgain()
        {
            RemoteControlSessionInfo session = Open();
            var statuses = new List<RemoteControlSessionInfo.RemoteControlSessionStatus>();
            // Statuses are collected from here on, and only the last one is checked.
            session.StatusChange += (sender, status) => statuses.Add(status);

            // Closing shows progress with canCancel False, then deactivates, drops the host
            // connection and clears RCSession.
            Factory.Last.RequestDeactivate();

            Assert.True(Factory.Last.Has("ShowProgress(Closing,Closing Connection,,False)"));
            Assert.True(Factory.Last.Has("Deactivate()"));
            Assert.Empty(Host.Connections);
            Assert.Null(session.RCSession);
            Assert.Equal(RemoteControlSessionInfo.RemoteControlSessionStatus.Idle, statuses[statuses.Count - 1]);

            // Reopening the same URL returns the same session object, but the factory makes a
            // second container.
            Assert.Same(session, Open());
            Assert.Equal(2, Factory.Containers.Count);
            Assert.True(Factory.Last.Has("UpdateConnectState(Connected)"));
            Assert.Single(Host.Connections);
        }

        [Fact]
        public void SuspendClosesAndShowsReconnectWithoutCountdown()
        {
            Open();
            TestContainer container = Factory.Last;
            // Suspend closes the connection and shows the reconnect dialog without a countdown.
            // ReconnectNow then reconnects and dismisses the dialog before returning, so Connected
            // reaches 2 without WaitFor.
            Manager.SystemSuspend();

            Assert.True(container.Has("ShowProgress(Suspended,Suspending Connection,,False)"));
            Assert.True(container.Has("ShowErrorWithReconnect(Session was suspended.)"));
            Assert.Empty(Host.Connections);

            container.ReconnectNow();
            Assert.True(container.Has("DismissErrorWithReconnect()"));
            Assert.Equal(2, container.Count("UpdateConnectState(Connected)"));
            Assert.False(container.Has("UpdateReconnectProgress("));
        }
    }
}
