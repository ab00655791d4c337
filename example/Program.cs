using System;
using System.Collections.Generic;
using Proxy.Mono.ClientSDK.EvvorioRC;
using Proxy.Mono.StandIn;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.Master.CommonMaster.Example
{
    /// <summary>
    /// A console frontend's screen container: prints each call and each value set on it, and
    /// answers the library's prompts from standard input.
    /// </summary>
    public class ConsoleContainer : IRemoteControlScreenContainer
    {
        /// <summary>
        /// Raised only by Close, which is how Main ends a session that is still open.
        /// </summary>
        public event EventHandler RequestContainerDeactivate;
        /// <summary>
        /// Raised at the end of Deactivate, after the call has been printed.
        /// </summary>
        public event EventHandler ContainerIsDeactivated;
        /// <summary>
        /// Raised once per AskForCredentials call, carrying what was typed at the console.
        /// </summary>
        public event CredentialsAcknowledgedHandler CredentialsAcknowledged;
        /// <summary>
        /// Raised once per CertificateWarning call; true only when the answer is y.
        /// </summary>
        public event CertificateWarningAcknowledgedHandler CertificateWarningAcknowledged;
#pragma warning disable 67 // a console has no buttons for these
        public event EventHandler ErrorMessageDismissed;
        public event EventHandler RequestPause;
        public event EventHandler RequestPlay;
        public event EventHandler RequestSlowSpeed;
        public event EventHandler Request1xSpeed;
        public event EventHandler Request2xSpeed;
        public event EventHandler Request4xSpeed;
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
#pragma warning restore 67

        /// <summary>
        /// Each container makes its own display and its own password storage, so a saved password
        /// lasts only as long as this container and the process.
        /// </summary>
        public PrxGraphicsDisplay Display { get; } = new PrxGraphicsDisplay();
        /// <summary>
        /// The write-only properties below keep nothing: each setter only prints the value, so
        /// nothing the library sets can be read back.
        /// </summary>
        public OutboundManager OutboundMgr { set { Print("OutboundMgr set"); } }
        public IPasswordStorage PasswordStorage { get; } = new MemoryPasswordStorage();
        public bool PlaybackMode { set { Print("PlaybackMode = " + value); } }
        public uint PlaybackSessionLength { set { Print("PlaybackSessionLength = " + value); } }
        public uint PlaybackPosition { set { Print("PlaybackPosition = " + value); } }
        public bool HasInputControl { set { Print("HasInputControl = " + value); } }
        public bool IsClipboardConnected { set { Print("IsClipboardConnected = " + value); } }
        public bool VisualEffectsManaged { set { Print("VisualEffectsManaged = " + value); } }
        public bool BlankHostScreen { set { Print("BlankHostScreen = " + value); } }
        public uint HostServiceFeatures { set { Print("HostServiceFeatures = " + value); } }
        public bool SuppressHostConsoleInput { set { Print("SuppressHostConsoleInput = " + value); } }
        public bool ViewOnlyMode { set { Print("ViewOnlyMode = " + value); } }
        public PlaybackStateEnum PlaybackState { set { Print("PlaybackState = " + value); } }
        public HostVersionInfo HostVersion { set { Print("HostVersion = " + value); } }

        public void Activate() { Print("Activate()"); }

        public void Deactivate()
        {
            Print("Deactivate()");
            // The ?. makes the raise a no-op when nobody has subscribed.
            ContainerIsDeactivated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Asks the library to close the session, as a window's close button would.
        /// </summary>
        public void Close()
        {
            // Nothing is printed or deactivated here; any deactivation comes from whoever handles
            // the event.
            RequestContainerDeactivate?.Invoke(this, EventArgs.Empty);
        }

        public ICryptoV6 GenerateCryptography() { return null; }
        public void UpdateConnectState(ConnectState state) { Print("UpdateConnectState(" + state + ")"); }

        public void AskForCredentials(RemoteControlSessionInfo sinfo)
        {
            Print("AskForCredentials(" + sinfo + ")");
            // Ask trims the reply, so a line of spaces or the end of input counts as empty and
            // cancels.
            string username = Ask("User name (empty cancels): ");
            // On cancel no password is asked for and an empty one is passed on.
            string password = username == "" ? "" : Ask("Password: ");
            // The first argument tells whether the user went ahead; for example "admin" then
            // "secret" gives (true, "admin", "secret", false), while an empty name gives (false,
            // "", "", false).
            CredentialsAcknowledged?.Invoke(username != "", username, password, false);
        }

        /// <summary>
        /// Only the keys of the decoded data are printed, and no event is raised in reply.
        /// </summary>
        public void AskForPIMCredentials(Dictionary<string, string> decoded_data) { Print("AskForPIMCredentials(" + string.Join(", ", decoded_data.Keys) + ")"); }

        public void CertificateWarning()
        {
            Print("CertificateWarning()");
            // Only an exact lower-case y after trimming accepts; "Y", "yes" or the end of input
            // all decline.
            CertificateWarningAcknowledged?.Invoke(Ask("The gateway's certificate is not trusted. Continue (y/n)? ") == "y");
        }

        public void ShowError(Exception errorInfo, bool showClose) { Print("ShowError(" + errorInfo.Message + ")"); }
        public void ShowErrorWithReconnect(Exception errorInfo) { Print("ShowErrorWithReconnect(" + errorInfo.Message + ")"); }
        /// <summary>
        /// message is a composite format string filled from args, so ("Retry {0} of {1}", 2, 5)
        /// prints "Retry 2 of 5".
        /// </summary>
        public void UpdateReconnectProgress(string message, params object[] args) { Print("UpdateReconnectProgress(" + string.Format(message, args) + ")"); }
        public void DismissErrorWithReconnect() { Print("DismissErrorWithReconnect()"); }
        public void ShowProgress(string title, string detail, string busyText, bool canCancel = true) { Print("ShowProgress(" + title + ", " + detail + ", " + busyText + ")"); }
        public void ShowHostMessage(string title, bool allowOk, bool allowDisconnect, bool waitForConnection, string message) { Print("ShowHostMessage(" + title + ": " + message + ")"); }

        private static void Print(string line)
        {
            // The prefix tells the container's output apart from the lines Main writes itself.
            Console.WriteLine("container: " + line);
        }

        private static string Ask(string prompt)
        {
            Console.Write(prompt);
            // ReadLine gives null at the end of input; the ?? turns that into an empty answer, so
            // closed or exhausted input cancels the credentials prompt and declines the
            // certificate prompt instead of failing.
            return (Console.ReadLine() ?? "").Trim();
        }
    }

    /// <summary>
    /// Keeps passwords in a dictionary for the life of the process, keyed by service and user name
    /// joined with a slash.
    /// </summary>
    public class MemoryPasswordStorage : IPasswordStorage
    {
        private readonly Dictionary<string, string> passwords = new Dictionary<string, string>();

        public void LoadPassword(string service, string username, out string password)
        {
            // TryGetValue leaves password null on a miss, so it is reset to empty; for example
            // LoadPassword("gw", "admin") before any save yields "".
            if (!passwords.TryGetValue(service + "/" + username, out password))
                password = "";
        }

        /// <summary>
        /// Saving the same service and user name again overwrites the earlier password.
        /// </summary>
        public void SavePassword(string service, string username, string password) { passwords[service + "/" + username] = password; }
        /// <summary>
        /// Removing a pair that was never saved leaves the dictionary as it was.
        /// </summary>
        public void RemovePassword(string service, string username) { passwords.Remove(service + "/" + username); }
    }

    public class ConsoleContainerFactory : RemoteControlScreenContainerFactory
    {
        /// <summary>
        /// Holds the container created last: it stays null until the library asks for one, and each
        /// later request replaces it.
        /// </summary>
        public ConsoleContainer Container;

        public override IRemoteControlScreenContainer CreateRemoteControlScreenContainer(RemoteControlSessionInfo sessionInfo)
        {
            Container = new ConsoleContainer();
            return Container;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument, the URL, is accepted; anything else prints the usage line and
            // exits with code 2.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- \"<web console URL>\"");
                return 2;
            }

            // The stand-in gateway's content: a host and a recording behind an untrusted gateway.
            StandInGateway gateway = StandInGateway.Register("localhost", 2303, false);
            gateway.AddHost("pc1", "Office PC", "admin", "secret", null).ServiceFeatures = 6;
            gateway.AddRecording("rec1", "Recording", "admin", "secret", null, 90000);

            ConsoleContainerFactory factory = new ConsoleContainerFactory();
            // Instance has to be set before the manager starts a session, since the factory is
            // what creates each session's screen container.
            RemoteControlScreenContainerFactory.Instance = factory;
            RemoteControlSessionManager manager = new RemoteControlSessionManager();
            RemoteControlSessionInfo session;
            try
            {
                // Only WebConsoleURLException is turned into a printed message and exit code 1.
                session = manager.CreateOrFind(new Uri(args[0]));
            }
            catch (WebConsoleURLException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }

            // The session is still open unless the prompts closed it.
            if (session.RCSession != null)
            {
                Console.WriteLine("Press Enter to close the session.");
                Console.ReadLine();
                // Close raises RequestContainerDeactivate on the container the factory made last,
                // the one serving this session.
                factory.Container.Close();
            }

            Console.WriteLine("Recent sessions:");
            // Each list yields keys, which the manager's indexer turns back into session info.
            foreach (string key in manager.GetRecentRemoteControlSessions())
                PrintSession(manager[key]);
            Console.WriteLine("Recordings:");
            foreach (string key in manager.GetRecordingSessions())
                PrintSession(manager[key]);
            // Exit code 0 is returned whether or not the connect itself succeeded, as long as the
            // URL was accepted.
            return 0;
        }

        private static void PrintSession(RemoteControlSessionInfo session)
        {
            // One line per session: host name, gateway text and last connect time, separated by
            // bars.
            Console.WriteLine("  {0} | {1} | {2}", session.Hostname, session.GatewayDisplayString, session.LastConnectTime);
        }
    }
}
