/*
 * Provides the test side of a session. A screen container logs each call and property set as a
 * string in one list. A dictionary-backed password store and a factory hand out and keep those
 * containers. A base class gives each test its own configuration file, gateway, host and manager.
 * Tests raise container events through the short helper methods, then query the log by prefix with
 * Has, Count and Value. The log has its own lock and is pulsed on every entry, so WaitFor can
 * block until another thread writes what it expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Proxy.Mono.ClientSDK.EvvorioRC;
using Proxy.Mono.StandIn;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxConfig;
using Xunit;

// The factory, settings, configuration and gateway are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Proxy.Mono.Master.CommonMaster.Tests
{
    /// <summary>
    /// A frontend's container that logs each call ("Name(args)") and each value set ("Name=value"),
    /// and raises its events when a test asks.
    /// </summary>
    public class TestContainer : IRemoteControlScreenContainer
    {
        /// <summary>
        /// The factory passes one store to every container it makes, so passwords saved in one
        /// container are seen by the others in the same test.
        /// </summary>
        public TestContainer(IPasswordStorage passwords)
        {
            PasswordStorage = passwords;
        }

        public int Count(string prefix)
        {
            // Matching is by prefix, so callers may give only the start of a call, as in
            // ShowErrorWithReconnect(Host failure. WaitFor calls this while already holding the
            // lock, which works because Monitor locks are re-entrant.
            lock (calls) return calls.Count(c => c.StartsWith(prefix));
        }

        public bool Has(string prefix)
        {
            return Count(prefix) > 0;
        }

        /// <summary>
        /// The last value set on the property, or null.
        /// </summary>
        public string Value(string property)
        {
            // Appending = keeps a name from matching a longer one. For example,
            // PlaybackSessionLength is 21 characters, so Substring(22) of PlaybackSessionLength=90
            // gives 90. If the property was never set, LastOrDefault returns null.
            lock (calls) return calls.Where(c => c.StartsWith(property + "=")).Select(c => c.Substring(property.Length + 1)).LastOrDefault();
        }

        /// <summary>
        /// Waits up to ten seconds for the count'th call that starts with prefix, for calls made by the countdown.
        /// </summary>
        public void WaitFor(string prefix, int count = 1)
        {
            // The deadline is fixed once, so wake-ups caused by other entries do not stretch the
            // ten seconds.
            DateTime until = DateTime.Now.AddSeconds(10);
            lock (calls)
                while (Count(prefix) < count)
                    Assert.True(Monitor.Wait(calls, until - DateTime.Now > TimeSpan.Zero ? until - DateTime.Now : TimeSpan.Zero), "no " + prefix);
        }

        /// <summary>
        /// Each helper raises one event with the container as sender. The session's handlers run
        /// before the helper returns, so most effects can be asserted right away.
        /// </summary>
        public void RequestDeactivate() { RequestContainerDeactivate(this, EventArgs.Empty); }
        /// <summary>
        /// go false cancels the prompt. save decides whether the password is stored or removed.
        /// </summary>
        public void AcknowledgeCredentials(bool go, string user, string password, bool save) { CredentialsAcknowledged(go, user, password, save); }
        public void AcknowledgeCertificate(bool accept) { CertificateWarningAcknowledged(accept); }
        public void Play() { RequestPlay(this, EventArgs.Empty); }
        public void Pause() { RequestPause(this, EventArgs.Empty); }
        public void SlowSpeed() { RequestSlowSpeed(this, EventArgs.Empty); }
        public void Speed2x() { Request2xSpeed(this, EventArgs.Empty); }
        public void Seek(uint position) { RequestSeek(this, position); }
        public void InputControl(bool take) { RequestInputControl(this, take); }
        public void VisualEffects(bool manage) { RequestVisualEffects(this, manage); }
        public void Suppress(bool suppress) { RequestSuppressHostConsoleInput(this, suppress); }
        public void Blank(bool blank) { RequestBlankHostScreen(this, blank); }
        public void QuitReconnect() { RequestQuitReconnect(this, EventArgs.Empty); }
        public void ReconnectNow() { RequestImmediateReconnect(this, EventArgs.Empty); }
        public void GetClipboard() { RequestGetClipboard(this, EventArgs.Empty); }
        public void PutClipboard() { RequestPutClipboard(this, EventArgs.Empty); }
        public void AutoShare(bool share) { RequestAutoShareClipboard(this, share); }

        public event EventHandler RequestContainerDeactivate;
        public event EventHandler ContainerIsDeactivated;
        public event CredentialsAcknowledgedHandler CredentialsAcknowledged;
        public event CertificateWarningAcknowledgedHandler CertificateWarningAcknowledged;
#pragma warning disable 67 // a frontend's own
        /// <summary>
        /// This container never raises these three events.
        /// </summary>
        public event EventHandler ErrorMessageDismissed;
        public event EventHandler Request1xSpeed;
        public event EventHandler Request4xSpeed;
#pragma warning restore 67
        public event EventHandler RequestPause;
        public event EventHandler RequestPlay;
        public event EventHandler RequestSlowSpeed;
        public event EventHandler Request2xSpeed;
        public event EventHandler<uint> RequestSeek;
        public event EventHandler<bool> RequestInputControl;
        public event EventHandler<bool> RequestVisualEffects;
        public event EventHandler<bool> RequestSuppressHostConsoleInput;
        public event EventHandler<bool> RequestBlankHostScreen;
        public event EventHandler RequestQuitReconnect;
        public event EventHandler RequestImmediateReconnect;
        public event EventHandler RequestGetClipboard;
        public event EventHandler RequestPutClipboard;
        public event EventHandler<bool> RequestAutoShareClipboard;

        public PrxGraphicsDisplay Display { get; } = new PrxGraphicsDisplay();
        public OutboundManager OutboundMgr { set { } }
        public IPasswordStorage PasswordStorage { get; }
        /// <summary>
        /// Each setter only logs Name=value for Value to read. bool values print as True or False,
        /// which is why tests compare with those strings.
        /// </summary>
        public bool PlaybackMode { set { Log("PlaybackMode=" + value); } }
        public uint PlaybackSessionLength { set { Log("PlaybackSessionLength=" + value); } }
        public uint PlaybackPosition { set { Log("PlaybackPosition=" + value); } }
        public bool HasInputControl { set { Log("HasInputControl=" + value); } }
        public bool IsClipboardConnected { set { Log("IsClipboardConnected=" + value); } }
        public bool VisualEffectsManaged { set { Log("VisualEffectsManaged=" + value); } }
        public bool BlankHostScreen { set { Log("BlankHostScreen=" + value); } }
        public uint HostServiceFeatures { set { Log("HostServiceFeatures=" + value); } }
        public bool SuppressHostConsoleInput { set { Log("SuppressHostConsoleInput=" + value); } }
        public bool ViewOnlyMode { set { Log("ViewOnlyMode=" + value); } }
        /// <summary>
        /// The enum logs its member name, such as psPlaying.
        /// </summary>
        public PlaybackStateEnum PlaybackState { set { Log("PlaybackState=" + value); } }
        public HostVersionInfo HostVersion { set { Log("HostVersion=" + value); } }

        public void Activate() { Log("Activate()"); }

        /// <summary>
        /// As a frontend does, reports the container deactivated once its view has closed.
        /// </summary>
        public void Deactivate()
        {
            Log("Deactivate()");
            // The deactivation is reported back at once, inside the session's own call.
            ContainerIsDeactivated(this, EventArgs.Empty);
        }

        public ICryptoV6 GenerateCryptography() { return null; }
        public void UpdateConnectState(ConnectState state) { Log("UpdateConnectState(" + state + ")"); }
        public void AskForCredentials(RemoteControlSessionInfo sinfo) { Log("AskForCredentials(" + sinfo.Username + ")"); }
        public void AskForPIMCredentials(Dictionary<string, string> decoded_data) { Log("AskForPIMCredentials(" + decoded_data["PIMSignonURL"] + ")"); }
        public void CertificateWarning() { Log("CertificateWarning()"); }
        /// <summary>
        /// Only the exception's type name is logged, so tests check the kind of error and not its
        /// text.
        /// </summary>
        public void ShowError(Exception errorInfo, bool showClose) { Log("ShowError(" + errorInfo.GetType().Name + "," + showClose + ")"); }
        /// <summary>
        /// The message text is logged, so tests can match it by prefix.
        /// </summary>
        public void ShowErrorWithReconnect(Exception errorInfo) { Log("ShowErrorWithReconnect(" + errorInfo.Message + ")"); }
        /// <summary>
        /// The arguments are formatted in before logging, so tests match the finished text.
        /// </summary>
        public void UpdateReconnectProgress(string message, params object[] args) { Log("UpdateReconnectProgress(" + string.Format(message, args) + ")"); }
        public void DismissErrorWithReconnect() { Log("DismissErrorWithReconnect()"); }
        public void ShowProgress(string title, string detail, string busyText, bool canCancel = true) { Log(string.Format("ShowProgress({0},{1},{2},{3})", title, detail, busyText, canCancel)); }
        public void ShowHostMessage(string title, bool allowOk, bool allowDisconnect, bool waitForConnection, string message) { Log(string.Format("ShowHostMessage({0},{1},{2},{3},{4})", title, allowOk, allowDisconnect, waitForConnection, message)); }

        private void Log(string call)
        {
            // Adding and pulsing under one lock means a waiter cannot miss an entry between its
            // count and its wait.
            lock (calls)
            {
                calls.Add(call);
                Monitor.PulseAll(calls);
            }
        }

        /// <summary>
        /// Written by the test thread and the countdown alike; every read and write takes this
        /// lock.
        /// </summary>
        private readonly List<string> calls = new List<string>();
    }

    public class TestPasswordStorage : IPasswordStorage
    {
        public readonly Dictionary<string, string> Stored = new Dictionary<string, string>();

        public void LoadPassword(string service, string username, out string password)
        {
            // An unknown service and user yields an empty password rather than null.
            if (!Stored.TryGetValue(service + "/" + username, out password))
                password = "";
        }

        /// <summary>
        /// Keys join service and username with a slash, for example gw/admin.
        /// </summary>
        public void SavePassword(string service, string username, string password) { Stored[service + "/" + username] = password; }
        public void RemovePassword(string service, string username) { Stored.Remove(service + "/" + username); }
    }

    public class TestContainerFactory : RemoteControlScreenContainerFactory
    {
        public readonly TestPasswordStorage Passwords = new TestPasswordStorage();
        public readonly List<TestContainer> Containers = new List<TestContainer>();

        /// <summary>
        /// Enumerable.Last throws if no container has been created yet.
        /// </summary>
        public TestContainer Last { get { return Containers.Last(); } }

        public override IRemoteControlScreenContainer CreateRemoteControlScreenContainer(RemoteControlSessionInfo sessionInfo)
        {
            // A fresh container per session open, so reopening a closed session adds a second one.
            TestContainer container = new TestContainer(Passwords);
            Containers.Add(container);
            return container;
        }
    }

    /// <summary>
    /// Each test gets its own configuration file, factory and manager, and a gateway "gw" on
    /// port 2303 with host "pc1" (account admin / secret, service features 6).
    /// </summary>
    public abstract class SessionTest : IDisposable
    {
        /// <summary>
        /// The password is not in the URL; Open stores it beforehand, and without that the session
        /// asks for credentials.
        /// </summary>
        public const string HostUrl = "wpi://gw/?gatewayspecifier=gw&gatewayprotocol=WS&hostkey=pc1&hostname=Office+PC&username=admin&hostcaps=8";

        protected SessionTest()
        {
            // The configuration handler must be in place before the manager is made, since a new
            // manager loads the recent lists from it. The gateway registry is static, so it is
            // cleared first.
            Global.Handler = new ConfigurationHandler(configFile);
            StandInGateway.Clear();
            Gateway = StandInGateway.Register("gw", 2303, true);
            Host = Gateway.AddHost("pc1", "Office PC", "admin", "secret", null);
            Host.ServiceFeatures = 6;
            Host.Version = "7.1";
            // Set before the manager is made, so every container the manager asks for comes from
            // this test's factory.
            RemoteControlScreenContainerFactory.Instance = Factory;
            Manager = new RemoteControlSessionManager();
        }

        /// <summary>
        /// Opens the URL with the password "secret" stored for admin at gw.
        /// </summary>
        protected RemoteControlSessionInfo Open(string url = HostUrl)
        {
            // Overwrites any earlier value, so each open signs in with secret.
            Factory.Passwords.SavePassword("gw", "admin", "secret");
            return Manager.CreateOrFind(new Uri(url));
        }

        public void Dispose()
        {
            // GeneralSettings is shared across tests, so every setting a test may change is put
            // back to its default here.
            GeneralSettings.Instance.MaximumListSize = 10;
            GeneralSettings.Instance.BlankHostScreen = false;
            GeneralSettings.Instance.SuppressHostConsoleInput = false;
            GeneralSettings.Instance.ManageVisualEffects = false;
            GeneralSettings.Instance.EnableAutoShareClipboard = false;
            File.Delete(configFile);
        }

        /// <summary>
        /// A fresh temporary file per test instance, so saved recent lists never leak between
        /// tests.
        /// </summary>
        protected readonly string configFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        protected readonly TestContainerFactory Factory = new TestContainerFactory();
        protected readonly StandInGateway Gateway;
        protected readonly StandInHost Host;
        protected readonly RemoteControlSessionManager Manager;
    }
}
