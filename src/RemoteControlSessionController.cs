/*
 * Runs one remote-control session, to a host or to a recording, from opening its view to closing
 * it. Connect asks a factory for a screen container, subscribes to the container's requests,
 * completes the credentials and starts a RemoteControlApplication connection through the gateway.
 * Session events update the screen, and screen requests go to the live session through
 * ExecIfValidSession and ExecIfValidScreen, which do nothing while their field is null. A failed
 * connection leads to a credentials prompt, a certificate prompt, an error screen with a reconnect
 * option, or a 15-second countdown task that reconnects. After a host connection succeeds, a
 * separate clipboard channel is opened, and it is closed again on disconnect.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

using Proxy.Mono.ClientSDK.EvvorioRC;
using Proxy.Mono.Common.EvvorioClipboard;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Transport.EvvorioNetClient;
using Proxy.Mono.Utility.EvvorioCom;
namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// One instance serves one RemoteControlSessionInfo. The same instance, with its flags, lives
    /// through every reconnect. The user's toggles, certificate acceptance and auto-reconnect state
    /// therefore carry over from one RemoteControlApplication to the next.
    /// </summary>
    public class RemoteControlSessionController
    {
        /// <summary>
        /// The handler receives the same RemoteControlSessionInfo object that was given to the
        /// constructor.
        /// </summary>
        public delegate void ConnectionClosedHandler(RemoteControlSessionInfo sessionInfo);

        /// <summary>
        /// Raised through NotifyConnectionDone in three cases: the view has deactivated,
        /// deactivation was requested while no session existed, or a session disconnected after the
        /// view was already gone.
        /// </summary>
        public event ConnectionClosedHandler ConnectionClosed;

        private bool clipboardConnected_ = false;

        /// <summary>
        /// Held while session subscriptions are removed and _rcSession is cleared, and while the
        /// view is torn down in OnRemoteControlScreenContainerIsDeactivated.
        /// </summary>
        private EvvorioCriticalSection criticalSection = new EvvorioCriticalSection();

        private RemoteControlSessionInfo sessionInfo;

        /// <summary>
        /// A new object is assigned on every connection attempt. The field is null from a failure
        /// or disconnect until the next call to ConnectRemoteControlApplication.
        /// </summary>
        private RemoteControlApplication _rcSession = null;

        /// <summary>
        /// Assigned by CreateUIContainer and reset to null when the view reports it has
        /// deactivated; after that, every ExecIfValidScreen call is skipped.
        /// </summary>
        private IRemoteControlScreenContainer _rcScreen = null;

        /// <summary>
        /// Stays false until the user accepts a certificate warning. From then on it stays true and
        /// is copied into every later session this controller creates.
        /// </summary>
        private bool allowUntrustedCertificate;

        /// <summary>
        /// True from CreateUIContainer until the view deactivates. OnSessionDisconnected uses it to
        /// choose between reconnecting or closing the view, and raising ConnectionClosed directly.
        /// </summary>
        private bool containerActive = false;

        /// <summary>
        /// Updated by each playback state event. A seek reads it to decide whether playback resumes
        /// afterwards.
        /// </summary>
        private PlaybackStateEnum lastPlaybackState = PlaybackStateEnum.psStopped;

        /// <summary>
        /// Moves Connecting → Connected on success and back to Idle on failure or disconnect.
        /// Initial host settings are applied only while this is Connected.
        /// </summary>
        private ConnectState currentState = ConnectState.Idle;

        private bool resumeAfterSeek = false;

        /// <summary>
        /// Stays false until the first successful connect. Before that, every failure shows the
        /// error screen rather than starting a countdown. Codes accepted by
        /// ErrorCancelsAutoreconnect set it back to false.
        /// </summary>
        private bool shouldAutoReconnect = false;

        /// <summary>
        /// Once set, later connections reuse the last* toggles rather than the GeneralSettings
        /// defaults.
        /// </summary>
        private bool haveFirstConnection = false;

        /// <summary>
        /// Reset on each connection attempt, so the first host service features event of each
        /// connection applies the initial settings exactly once.
        /// </summary>
        private bool initSettingsApplied = false;

        /// <summary>
        /// The lastManageVisualEffects, lastBlankScreen and lastSuppressInput fields keep the
        /// user's most recent choice, so a reconnect can restore it instead of the defaults.
        /// </summary>
        private bool lastManageVisualEffects = false;

        private bool lastBlankScreen = false;

        private bool lastSuppressInput = false;

        /// <summary>
        /// Set when a failure should lead to a reconnect after the session has disconnected.
        /// OnSessionDisconnected consumes it and clears it.
        /// </summary>
        private bool autoReconnectOnDisconnect = false;
        /// <summary>
        /// Set by Suspend. The disconnect that follows then shows the reconnect screen without
        /// starting a countdown.
        /// </summary>
        private bool autoReconnectOnSuspend = false;

        /// <summary>
        /// Setting this ends the countdown loop early, so the task reconnects at once.
        /// </summary>
        private bool reconnectImmediately = false;

        /// <summary>
        /// Credentials are written to password storage only when this is true at the moment a
        /// connection succeeds.
        /// </summary>
        private bool saveCredentialsOnConnect = false;

        /// <summary>
        /// A non-zero value means a general failure has already been handled. OnSessionDisconnected
        /// then skips its own check of the disconnect code. Every connection attempt resets it to
        /// 0.
        /// </summary>
        private uint lastReceivedErrorCode = 0;

        /// <summary>
        /// The exception to show on the error screen when a deferred reconnect finally starts.
        /// </summary>
        private Exception reconnectException = null;

        /// <summary>
        /// The countdown task and its token source are non-null only while a countdown runs. The
        /// task's continuation sets both back to null.
        /// </summary>
        private Task autoReconnectTask = null;

        private CancellationTokenSource autoReconnectTaskCancellationTokenSource = null;

        /// <summary>
        /// Created only after a host connection succeeds. DisconnectClipboard sets it back to null.
        /// </summary>
        private ClipboardMessageServer clipboardMsgServer;

        /// <summary>
        /// Only stores sessionInfo; every other assignment repeats the field's initial value.
        /// Nothing connects until Connect is called.
        /// </summary>
        public RemoteControlSessionController(RemoteControlSessionInfo sessionInfo)
        {
            this.sessionInfo = sessionInfo;
            _rcSession = null;
            _rcScreen = null;
            currentState = ConnectState.Idle;
            allowUntrustedCertificate = false;
            containerActive = false;
            lastPlaybackState = PlaybackStateEnum.psStopped;
            shouldAutoReconnect = false;
            haveFirstConnection = false;
            initSettingsApplied = false;
            lastBlankScreen = false;
            lastSuppressInput = false;
            lastManageVisualEffects = false;
            autoReconnectOnDisconnect = false;
            autoReconnectOnSuspend = false;
            reconnectException = null;
            autoReconnectTaskCancellationTokenSource = null;
            reconnectImmediately = false;
            saveCredentialsOnConnect = false;
            lastReceivedErrorCode = 0;
            clipboardConnected_ = false;
        }

        /// <summary>
        /// Creates the view, fills in the credentials and starts connecting. Any failure once the
        /// view exists is shown on the error screen with a reconnect option; one before goes to the caller.
        /// </summary>
        public void Connect()
        {
            try
            {
                // Credentials entered earlier are not saved again unless the user confirms a new
                // prompt with the save option.
                saveCredentialsOnConnect = false;
                sessionInfo.Status = RemoteControlSessionInfo.RemoteControlSessionStatus.Active;
                // CreateUIContainer sets _rcScreen. The catch below relies on that field to decide
                // whether to rethrow or show the error in the view.
                CreateUIContainer();
                ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
                {
                    // The token path is taken if the gateway requires token auth, a token is
                    // present, or one was held before. Example: RequiresTokenauth false, Token ""
                    // and HadToken false take the username/password branch.
                    if ((sessionInfo.RequiresTokenauth || sessionInfo.Token != "") || sessionInfo.HadToken)
                    {
                        if (sessionInfo.Token == "")
                        {
                            // This non-empty placeholder makes ConnectRemoteControlApplication
                            // take its token branch. It then sends "[<Token>]" as the username and
                            // this text as the password.
                            sessionInfo.Token = "[<thisisnotatoken>]";
                        }
                    }
                    else
                    {
                        // A stored password is looked up by gateway address and username, but only
                        // when a username is known and no password has been supplied.
                        if ((sessionInfo.Username != "") && (sessionInfo.Password == ""))
                        {
                            string password;
                            rcScreen.PasswordStorage.LoadPassword(sessionInfo.GatewayAddress, sessionInfo.Username, out password);
                            sessionInfo.Password = password;
                        }
                        if (sessionInfo.Username == "")
                        {
                            // An empty username is replaced with this placeholder text, which is
                            // then sent to the gateway as the username.
                            sessionInfo.Username = "[<thisisnotauser>]";
                        }
                    }
                    ConnectRemoteControlApplication();
                });
            }
            catch (Exception Exc)
            {
                // A failure before the view exists cannot be shown anywhere, so it goes back to
                // the caller.
                if (_rcScreen == null)
                    throw;
                _rcScreen.ShowErrorWithReconnect(Exc);
            }
        }

        /// <summary>
        /// Does nothing without a live session. The flag it sets makes OnSessionDisconnected show
        /// the reconnect screen with no timer, instead of treating the close as an error or a
        /// normal end.
        /// </summary>
        public void Suspend()
        {
            RemoteControlApplication session = _rcSession;
            if (session != null)
            {
                autoReconnectOnSuspend = true;
                _rcScreen.ShowProgress("Suspended", "Suspending Connection", "", false);
                session.Close(false);
            }
        }

        /// <summary>
        /// Has no body. After Suspend, the user reconnects from the reconnect screen that
        /// OnSessionDisconnected shows.
        /// </summary>
        public void Awake()
        {
        }

        /// <summary>
        /// Every subscription added here is removed in OnRemoteControlScreenContainerIsDeactivated.
        /// A new handler must be added to both lists.
        /// </summary>
        private void CreateUIContainer()
        {
            _rcScreen = RemoteControlScreenContainerFactory.Instance.CreateRemoteControlScreenContainer(sessionInfo);
            
            _rcScreen.ContainerIsDeactivated += OnRemoteControlScreenContainerIsDeactivated;
            _rcScreen.RequestContainerDeactivate += OnRemoteControlScreenContainerRequestContainerDeactivate;
            _rcScreen.CredentialsAcknowledged += OnRemoteControlScreenContainerCredentialsAcknowledged;
            _rcScreen.CertificateWarningAcknowledged += OnRemoteControlScreenContainerCertificateWarningAcknowledged;
            _rcScreen.ErrorMessageDismissed += OnRemoteControlScreenContainerErrorMessageDismissed;
            _rcScreen.RequestPlay += OnRemoteControlScreenContainerRequestPlay;
            _rcScreen.RequestPause += OnRemoteControlScreenContainerRequestPause;
            _rcScreen.RequestSlowSpeed += OnRemoteControlScreenContainerRequestSlowSpeed;
            _rcScreen.Request1xSpeed += OnRemoteControlScreenContainerRequest1xSpeed;
            _rcScreen.Request2xSpeed += OnRemoteControlScreenContainerRequest2xSpeed;
            _rcScreen.Request4xSpeed += OnRemoteControlScreenContainerRequest4xSpeed;
            _rcScreen.RequestSeek += OnRemoteControlScreenContainerRequestSeek;
            _rcScreen.RequestInputControl += OnRemoteControlScreenContainerRequestInputControl;
            _rcScreen.RequestVisualEffects += OnRemoteControlScreenContainerRequestVisualEffects;
            _rcScreen.RequestSuppressHostConsoleInput += OnRemoteControlScreenRequestSuppressHostConsoleInput;
            _rcScreen.RequestBlankHostScreen += OnRemoteControlScreenRequestBlankHostScreen;
            _rcScreen.RequestImmediateReconnect += OnRemoteControlScreenRequestImmediateReconnect;
            _rcScreen.RequestQuitReconnect += OnRemoteControlScreenRequestQuitReconnect;
            _rcScreen.RequestGetClipboard += OnRemoteControlScreenRequestGetClipboard;
            _rcScreen.RequestPutClipboard += OnRemoteControlScreenRequestPutClipboard;
            _rcScreen.RequestAutoShareClipboard += OnRemoteControlScreenRequestAutoShareClipboard;
            // Playback mode is turned on only for recordings; host connections keep it false.
            _rcScreen.PlaybackMode = false;
            if (sessionInfo.ItemType == RemoteControlSessionInfo.ItemTypeEnum.Recording)
            {
                _rcScreen.PlaybackMode = true;
            }
            // The flag is set before Activate, so any session event that follows treats the view
            // as active.
            containerActive = true;
            _rcScreen.Activate();
        }


        /// <summary>
        /// lastBlankScreen changes only when a session exists to receive the request. A reconnect
        /// therefore restores the last value that was actually sent.
        /// </summary>
        private void OnRemoteControlScreenRequestBlankHostScreen(object sender, bool e)
        {
            Console.WriteLine("OnRemoteControlScreenRequestBlankHostScreen entered");
            this.ExecIfValidSession((RemoteControlApplication session) =>
            {
                Console.WriteLine("OnRemoteControlScreenRequestBlankHostScreen requesting {0}", e);
                session.RequestBlankHostScreen(e);
                Console.WriteLine("OnRemoteControlScreenRequestBlankHostScreen requested {0}", e);
                this.lastBlankScreen = e;
            });
            Console.WriteLine("OnRemoteControlScreenRequestBlankHostScreen done");
        }

        /// <summary>
        /// As with the blank-screen request, the remembered value follows only requests that
        /// reached a live session.
        /// </summary>
        private void OnRemoteControlScreenRequestSuppressHostConsoleInput(object sender, bool e)
        {
            this.ExecIfValidSession((RemoteControlApplication session) =>
            {
                session.RequestSuppressHostConsoleInput(e);
                this.lastSuppressInput = e;
            });
        }

        /// <summary>
        /// true becomes VisualEffectsFlags.All and false becomes no flags. The choice is remembered
        /// in lastManageVisualEffects for the next connection.
        /// </summary>
        private void OnRemoteControlScreenContainerRequestVisualEffects(object sender, bool e)
        {
            this.ExecIfValidSession((RemoteControlApplication session) =>
            {
                VisualEffectsFlags flags = 0;
                if (e)
                {
                    flags = VisualEffectsFlags.All;
                }
                session.RequestDisableVisualEffects(flags, false);
                this.lastManageVisualEffects = e;
            });
        }

        /// <summary>
        /// The session's answer comes back through OnSessionInputControlChanged, which updates the
        /// view and the clipboard.
        /// </summary>
        private void OnRemoteControlScreenContainerRequestInputControl(object sender, bool e)
        {
            ExecIfValidSession(delegate (RemoteControlApplication session)
            {
                if (e)
                {
                    session.TakeInputControl(true);
                }
                else
                {
                    session.ReleaseInputControl();
                }
            });
        }

        /// <summary>
        /// Without a countdown, the view is closed directly. During a countdown, the task is
        /// cancelled instead; its continuation then deactivates the view.
        /// </summary>
        private void OnRemoteControlScreenRequestQuitReconnect(object sender, EventArgs e)
        {
            if(autoReconnectTaskCancellationTokenSource == null)
            {
                ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen) {
                    rcScreen.Deactivate();
                });
                return;
            }
            autoReconnectTaskCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Without a countdown, the error screen is dismissed and a new connection starts here.
        /// During a countdown, only the flag is set, and the countdown task makes the connection
        /// itself.
        /// </summary>
        private void OnRemoteControlScreenRequestImmediateReconnect(object sender, EventArgs e)
        {
            if (autoReconnectTaskCancellationTokenSource == null)
            {
                ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
                {
                    rcScreen.DismissErrorWithReconnect();
                });
                ConnectRemoteControlApplication();
                return;
            }
            reconnectImmediately = true;
        }

        /// <summary>
        /// The three clipboard handlers pass the request to the server created in ConnectClipboard.
        /// </summary>
        private void OnRemoteControlScreenRequestGetClipboard(object sender, EventArgs e)
        {
            clipboardMsgServer.GetClipboard();
        }

        private void OnRemoteControlScreenRequestPutClipboard(object sender, EventArgs e)
        {
            clipboardMsgServer.PutClipboard();
        }

        private void OnRemoteControlScreenRequestAutoShareClipboard(object sender, bool e)
        {
            clipboardMsgServer.AutoShareClipboard = e;
        }

        /// <summary>
        /// Called for the first connection, after a credentials or certificate prompt, and after a
        /// reconnect. Each call builds a new RemoteControlApplication. Its subscriptions must match
        /// UnregisterSessionEvents. The screen's input, blank and suppress flags start false until
        /// the session reports otherwise.
        /// </summary>
        private void ConnectRemoteControlApplication()
        {
            this._rcSession = new RemoteControlApplication(_rcScreen.GenerateCryptography(), null);
            this._rcSession.Display = this._rcScreen.Display;
            this._rcSession.ConnectSucceeded += OnSessionConnectSucceeded;
            this._rcSession.ConnectFailed += OnSessionConnectFailed;
            this._rcSession.GeneralFailureError += OnSessionGeneralFailureError;
            this._rcSession.ConnectionProgress += OnSessionConnectProgress;
            this._rcSession.Disconnected += OnSessionDisconnected;
            this._rcSession.InputControlChanged += OnSessionInputControlChanged;
            this._rcSession.HostMessage += OnSessionHostMessage;
            this._rcSession.PlaybackProgress += OnSessionPlaybackProgress;
            this._rcSession.PlaybackStateChanged += OnSessionPlaybackStateChanged;
            this._rcSession.SeekComplete += OnSessionSeekComplete;
            this._rcSession.TrialLicenseInformation += OnSessionTrialLicenseInformation;
            this._rcSession.ManagedVisualEffectsChanged += OnSessionManagedVisualEffectsChanged;
            this._rcSession.BlankHostScreenChanged += OnSessionBlankHostScreenChanged;
            this._rcSession.HostServiceFeaturesChanged += OnSessionHostServiceFeaturesChanged;
            this._rcSession.SuppressHostConsoleInputChanged += OnSessionSuppressHostConsoleInputChanged;
            this._rcSession.HostVersionAvailable += OnSessionHostVersionAvailable;
            this._rcSession.PeerInfoAvailable += OnSessionHostPeerInfoAvailable;
            // Carries an earlier certificate acceptance into this new session.
            this._rcSession.AllowUntrustedCertificate = allowUntrustedCertificate;
            // The screen gets this session's Outbound object, replacing the one from any earlier
            // session.
            this._rcScreen.OutboundMgr = this._rcSession.Outbound;
            this._rcScreen.HasInputControl = false;
            this._rcScreen.BlankHostScreen = false;
            this._rcScreen.SuppressHostConsoleInput = false;
            string username = sessionInfo.Username;
            string password = sessionInfo.Password;
            // A token replaces the credentials. Example: Username "u", Password "p" and Token "t"
            // connect as "[<Token>]" with password "t".
            if (sessionInfo.Token != "")
            {
                username = "[<Token>]";
                password = sessionInfo.Token;
            }
            // Per-attempt state is reset so that results from the previous connection do not leak
            // into this one.
            initSettingsApplied = false;
            currentState = ConnectState.Connecting;
            lastReceivedErrorCode = 0;
            // Only Host and Recording start a connection. For any other item type the session is
            // built but never connected.
            if (sessionInfo.ItemType == RemoteControlSessionInfo.ItemTypeEnum.Host)
            {
                this._rcSession.ViewOnly = sessionInfo.ViewOnly;
                this._rcScreen.PlaybackMode = false;
                // A view-only connection asks for no visual effects and shows every host toggle
                // off.
                if (sessionInfo.ViewOnly)
                {
                    this._rcSession.InitialVisualEffects = 0;
                    this._rcScreen.VisualEffectsManaged = false;
                    this._rcScreen.BlankHostScreen = false;
                    this._rcScreen.SuppressHostConsoleInput = false;
                }
                else if (!haveFirstConnection)
                {
                    // The first connection takes its default from GeneralSettings.
                    this._rcSession.InitialVisualEffects = GeneralSettings.Instance.ManageVisualEffects ? VisualEffectsFlags.All : 0;
                    // Any non-zero set of flags counts as managed.
                    this.lastManageVisualEffects = this._rcSession.InitialVisualEffects != 0;
                }
                else
                {
                    // A reconnect reuses the user's last choice. Example: effects switched off
                    // during the previous connection give 0 here, even if GeneralSettings has them
                    // on.
                    this._rcSession.InitialVisualEffects = this.lastManageVisualEffects ? VisualEffectsFlags.All : 0;
                }
                this._rcSession.ConnectToHostViaGateway(sessionInfo.GatewayProtocol, sessionInfo.GatewayAddress, sessionInfo.GatewayPort, sessionInfo.ItemKey, username, password);
            }
            else if (sessionInfo.ItemType == RemoteControlSessionInfo.ItemTypeEnum.Recording)
            {
                // Recordings are always shown in playback mode and view-only mode.
                this._rcScreen.PlaybackMode = true;
                this._rcScreen.ViewOnlyMode = true;
                this._rcSession.ConnectToRecordingSessionViaGateway(sessionInfo.GatewayProtocol, sessionInfo.GatewayAddress, sessionInfo.GatewayPort, sessionInfo.ItemKey, username, password);
            }
        }

        /// <summary>
        /// The first report creates sessionInfo.Peer, and later reports overwrite its fields. The
        /// address becomes "" when ConnectionInfo or its Address is missing.
        /// </summary>
        private void OnSessionHostPeerInfoAvailable(object sender, PeerInfoEventArgs e)
        {
            if (sessionInfo.Peer == null)
            {
                sessionInfo.Peer = new PeerConnectionInfo();
            }

            sessionInfo.Peer.ProcessID = e.ProcessId.ToString();
            sessionInfo.Peer.WorkstationID = e.WorkstationId.ToString();
            sessionInfo.Peer.DisplayName = e.DisplayName;
            sessionInfo.Peer.ProgramName = e.ProgramName;
            sessionInfo.Peer.ProtocolVersion = (int)e.AsfProtocolVersion;

            sessionInfo.Peer.Address = ((e.ConnectionInfo == null) || (e.ConnectionInfo.Address == null)) ? "" : e.ConnectionInfo.Address.Name;
            sessionInfo.Peer.AcceptedCertError = e.AcceptedCertError;


            Debug.Log.WriteInfo("OnPeerInfoAvailable ProcessID: {0}, WorkstationID: {1}, DisplayName: {2}, ProgramName: {3}, ProtocolVersion: {4}, Address: {5}", sessionInfo.Peer.ProcessID, sessionInfo.Peer.WorkstationID, sessionInfo.Peer.DisplayName, sessionInfo.Peer.ProgramName, sessionInfo.Peer.ProtocolVersion, sessionInfo.Peer.Address);

        }

        /// <summary>
        /// Each setting is sent only if its bit is set in serviceFeatures: 4 controls blank screen
        /// and 2 controls suppress input. Example: 6 applies both, 2 applies only suppress. On the
        /// first connection the values come from GeneralSettings, and after that from the last*
        /// fields.
        /// </summary>
        private void ApplyInitSettings(uint serviceFeatures)
        {
            if ((serviceFeatures & 4u) != 0)
            {
                var blank = haveFirstConnection ? this.lastBlankScreen : GeneralSettings.Instance.BlankHostScreen;
                this._rcSession.RequestBlankHostScreen(blank);
                this._rcScreen.BlankHostScreen = blank;
                this.lastBlankScreen = blank;
            }
            if ((serviceFeatures & 2u) != 0)
            {
                var suppress = haveFirstConnection ? this.lastSuppressInput : GeneralSettings.Instance.SuppressHostConsoleInput;
                this._rcSession.RequestSuppressHostConsoleInput(suppress);
                this._rcScreen.SuppressHostConsoleInput = suppress;
                this.lastSuppressInput = suppress;
            }
        }

        /// <summary>
        /// Runs only while a view exists. Once a connection has succeeded, later failures may start
        /// the countdown. An exception during these steps shows an error but does not drop the
        /// session.
        /// </summary>
        private void OnSessionConnectSucceeded(object sender, RemoteControlApplication.ConnectedEventArgs e)
        {
            ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
            {
                try
                {
                    // Credentials are saved only if the user asked for it, and never when a token
                    // was used.
                    if (this.saveCredentialsOnConnect && sessionInfo.Token == "")
                    {
                        rcScreen.PasswordStorage.SavePassword(sessionInfo.GatewayAddress, sessionInfo.Username, sessionInfo.Password);
                    }
                    currentState = ConnectState.Connected;
                    rcScreen.UpdateConnectState(ConnectState.Connected);
                    shouldAutoReconnect = true;
                    if (sessionInfo.ItemType == RemoteControlSessionInfo.ItemTypeEnum.Recording)
                    {
                        // The length is divided by 1000 using integer division. Example: 90500
                        // becomes 90.
                        rcScreen.PlaybackSessionLength = this._rcSession.RecordingSessionLength / 1000u;
                    }
                    else
                    {
                        // Only host connections get a clipboard channel; recordings skip it.
                        ConnectClipboard();
                    }
                }
                catch (Exception Exc)
                {
                    rcScreen.ShowError(Exc, false);
                }
            });
        }

        /// <summary>
        /// A new server is created on each host connection. It uses the same gateway, item key and
        /// credentials as the session, with the same token substitution. "cCL" and the trailing 4
        /// are passed exactly as given.
        /// </summary>
        private void ConnectClipboard()
        {
            clipboardMsgServer = new ClipboardMessageServer(null);
            clipboardMsgServer.AutoStart = false;
            clipboardMsgServer.AutoShareClipboard = GeneralSettings.Instance.EnableAutoShareClipboard;
            clipboardMsgServer.ConnectSucceeded += this.OnClipboardConnectSucceeded;
            clipboardMsgServer.Disconnected += this.OnClipboardDisconnected;
            string username = sessionInfo.Username;
            string password = sessionInfo.Password;
            if (sessionInfo.Token != "")
            {
                username = "[<Token>]";
                password = sessionInfo.Token;
            }
            clipboardMsgServer.Connect(sessionInfo.GatewayProtocol, sessionInfo.GatewayPort, "cCL", sessionInfo.GatewayAddress, Asf.ItemNameType.antManagedSystem, sessionInfo.ItemKey, username, password, Asf.MediumType.amtDefaultMon, Asf.MediumType.amtDefaultKeyboard, 4);
        }

        /// <summary>
        /// Also called directly by DisconnectClipboard, so the screen indicator is cleared even if
        /// the server raises nothing.
        /// </summary>
        private void OnClipboardDisconnected(object sender, DisconnectedEventArgs e)
        {
            clipboardConnected_ = false;

            ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
            {
                rcScreen.IsClipboardConnected = false;
            });
        }

        /// <summary>
        /// The handlers are removed before Disconnect, and the disconnect handler is then called
        /// directly. As a result, this path clears the state exactly once. The code passed is one
        /// that ErrorRequiresReconnect answers false for.
        /// </summary>
        private void DisconnectClipboard()
        {
            if (clipboardMsgServer != null)
            {
                clipboardMsgServer.ConnectSucceeded -= this.OnClipboardConnectSucceeded;
                clipboardMsgServer.Disconnected -= this.OnClipboardDisconnected;
                clipboardMsgServer.Disconnect();
                this.OnClipboardDisconnected(this, new DisconnectedEventArgs(-1978858746));
            }

            clipboardMsgServer = null;
        }

        /// <summary>
        /// Clipboard sharing is enabled only if the session already holds input control. Later
        /// changes are handled in OnSessionInputControlChanged.
        /// </summary>
        private void OnClipboardConnectSucceeded(object sender, ConnectedEventArgs e)
        {
            this.clipboardConnected_ = true;

            this.ExecIfValidSession((RemoteControlApplication session) =>
            {
                if (session.HasInputControl)
                {
                    this.clipboardMsgServer.EnableClipboard(true);
                }
            });

            this.ExecIfValidScreen((IRemoteControlScreenContainer rcScreen) =>
            {
                rcScreen.IsClipboardConnected = true;
            });
        }

        /// <summary>
        /// The view is set to Idle, and the session is unsubscribed and dropped under the lock.
        /// After that, the failure is rethrown so the catch clauses below can sort it by exception
        /// type.
        /// </summary>
        private void OnSessionConnectFailed(object sender, RemoteControlApplication.ErrorEventArgs e)
        {
            ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
            {
                currentState = ConnectState.Idle;
                rcScreen.UpdateConnectState(ConnectState.Idle);
            });
            criticalSection.Lock(delegate ()
            {
                UnregisterSessionEvents();
                _rcSession = null;
            });
            try
            {
                throw e.Exception;
            }
            catch (CredentialsDeniedException)
            {

                ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
                {
                    // The auth methods and PIM sign-on data from the failure are kept on
                    // sessionInfo for the prompt that follows.
                    sessionInfo.SupportedAuthMethods = e.SupportedAuthMethods;
                    sessionInfo.PimSignonInfo = e.PimSignonInfo;

                    // A PIM prompt is shown only if the gateway supports token auth, sent PIM
                    // data, and a token was used. Otherwise the token is cleared and a
                    // username/password prompt is shown. The answer arrives in
                    // OnRemoteControlScreenContainerCredentialsAcknowledged.
                    if (e.SupportsTokenauth && e.PimSignonInfo != null && (sessionInfo!=null && !string.IsNullOrEmpty(sessionInfo.Token)))
                    {
                        rcScreen.AskForPIMCredentials(e.PimSignonInfo);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(sessionInfo.Token))
                        {
                            sessionInfo.Token = "";
                        }
                        rcScreen.AskForCredentials(sessionInfo);
                    }
                });
            }
            catch (UntrustedCertificateException)
            {
                ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
                {
                    // Accepting or declining the warning is handled in
                    // OnRemoteControlScreenContainerCertificateWarningAcknowledged.
                    rcScreen.CertificateWarning();
                });
            }
            catch (EvvorioNetClientExceptionHRESULT Exc)
            {
                // A code listed in ErrorCancelsAutoreconnect turns auto reconnect off until the
                // next successful connection sets it on again.
                if (ErrorCancelsAutoreconnect((int)Exc.ErrorCode))
                {
                    this.shouldAutoReconnect = false;
                }
                sessionInfo.Status = RemoteControlSessionInfo.RemoteControlSessionStatus.Idle;
                // Equivalent to !shouldAutoReconnect || !ErrorRequiresReconnect(code). Example:
                // before any success, the error screen is always shown. After a success, a code
                // missing from the ErrorRequiresReconnect list starts the countdown.
                if (!shouldAutoReconnect || shouldAutoReconnect && !ErrorRequiresReconnect((int)Exc.ErrorCode))
                {
                    ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
                    {
                        rcScreen.ShowErrorWithReconnect(Exc);
                    });
                }
                else
                {
                    BeginAutoReconnect(Exc);
                }
            }
            catch (EvvorioNetClientException Exc)
            {
                // Same decision as above, using the exception's HResult as the code.
                if (ErrorCancelsAutoreconnect(Exc.HResult))
                {
                    this.shouldAutoReconnect = false;
                }
                sessionInfo.Status = RemoteControlSessionInfo.RemoteControlSessionStatus.Idle;
                if (!shouldAutoReconnect || shouldAutoReconnect && !ErrorRequiresReconnect(Exc.HResult))
                {
                    ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
                    {
                        rcScreen.ShowErrorWithReconnect(Exc);
                    });
                }
                else
                {
                    BeginAutoReconnect(Exc);
                }
            }
            catch (Exception ex)
            {
                // Any other failure shows the error screen, but only if the view still exists.
                sessionInfo.Status = RemoteControlSessionInfo.RemoteControlSessionStatus.Idle;
                if (_rcScreen != null)
                    _rcScreen.ShowErrorWithReconnect(ex);
            }
        }

        /// <summary>
        /// Unlike a failed connect, this handler keeps the session. A reconnect is only marked
        /// here, and it starts once Disconnected arrives.
        /// </summary>
        private void OnSessionGeneralFailureError(object sender, RemoteControlApplication.ErrorEventArgs e)
        {
            Debug.Log.WriteError("OnSessionGeneralFailureError: {0}", e.Exception.Message);
            try
            {
                throw e.Exception;
            }
            catch (EvvorioNetClientExceptionHRESULT Exc)
            {
                if (ErrorCancelsAutoreconnect((int)Exc.ErrorCode))
                {
                    this.shouldAutoReconnect = false;
                }
                // The recorded code makes OnSessionDisconnected skip its own check of the
                // disconnect code.
                lastReceivedErrorCode = Exc.ErrorCode;
                if (!shouldAutoReconnect || shouldAutoReconnect && !ErrorRequiresReconnect((int)Exc.ErrorCode))
                {
                    ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
                    {
                        rcScreen.ShowErrorWithReconnect(Exc);
                    });
                }
                else
                {
                    // The reconnect is deferred: OnSessionDisconnected starts the countdown using
                    // reconnectException.
                    autoReconnectOnDisconnect = true;
                    reconnectException = Exc;
                }
            }
            catch (UnsupportedRecordingFormatError exc)
            {
                // A recording in an unsupported format shows an error with no reconnect option.
                ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
                {
                    rcScreen.ShowError(exc, true);
                });
            }
            catch (EvvorioNetClientException Exc)
            {
                if (ErrorCancelsAutoreconnect(Exc.HResult))
                {
                    this.shouldAutoReconnect = false;
                }
                // Example: an HResult of -1 becomes 0xFFFFFFFF. Any non-zero value stays non-zero,
                // so the disconnect check is still skipped.
                lastReceivedErrorCode = (uint)Exc.HResult;
                if (!shouldAutoReconnect || shouldAutoReconnect && !ErrorRequiresReconnect(Exc.HResult))
                {
                    ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
                    {
                        rcScreen.ShowErrorWithReconnect(Exc);
                    });
                }
                else
                {
                    autoReconnectOnDisconnect = true;
                    reconnectException = Exc;
                }
            }

            catch (Exception ex)
            {
                this.ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
                {
                    rcScreen.ShowErrorWithReconnect(ex);
                });
            }
        }

        private void OnSessionConnectProgress(object sender, RemoteControlApplication.ConnectionProgressEventArgs e)
        {
            Debug.Log.WriteInfo("OnSessionConnectProgress: {0}", e.Progress.ToString());
            ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
            {
                rcScreen.ShowProgress(sessionInfo.GatewayDisplayString, "Connecting", NetSessionMgrDef.ProgressStateStrings.ToString(e.Progress), true);
            });
        }

        /// <summary>
        /// The disconnect code is checked only when the session was not suspended, the code is
        /// non-zero, and no general failure was recorded first. A code that ErrorRequiresReconnect
        /// rejects shows an error and keeps the view open.
        /// </summary>
        private void OnSessionDisconnected(object sender, RemoteControlApplication.DisconnectedEventArgs e)
        {
            ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
            {
                if (!autoReconnectOnSuspend && e.ErrorCode != 0 && lastReceivedErrorCode == 0)
                {
                    if (ErrorRequiresReconnect(e.ErrorCode))
                    {
                        autoReconnectOnDisconnect = true;
                        reconnectException = new EvvorioNetClientExceptionHRESULT(e.ErrorCode, "");
                    }
                    else
                    {
                        _rcScreen.ShowError(new EvvorioNetClientExceptionHRESULT(e.ErrorCode, ""), true);
                    }
                }
                currentState = ConnectState.Idle;
                rcScreen.UpdateConnectState(ConnectState.Idle);
            });
            // The session is unsubscribed and dropped under the lock. The next connection attempt
            // builds a new one.
            criticalSection.Lock(delegate ()
            {
                Debug.Log.WriteInfo("OnSessionDisconnected");
                UnregisterSessionEvents();
                Debug.Log.WriteInfo("OnSessionDisconnected - events unregistered");
                _rcSession = null;
                sessionInfo.Status = RemoteControlSessionInfo.RemoteControlSessionStatus.Idle;
            });
            // If the view is still open, a suspend shows the reconnect screen with no timer, and a
            // pending reconnect starts the countdown. A clean disconnect (code 0) closes the view,
            // which later raises ConnectionClosed. If the view is already gone, ConnectionClosed
            // is raised here.
            if (containerActive)
            {
                if (autoReconnectOnSuspend)
                {
                    autoReconnectOnSuspend = false;
                    BeginAutoReconnect(new Exception("Session was suspended."), false);
                }
                else if (autoReconnectOnDisconnect)
                {
                    autoReconnectOnDisconnect = false;
                    BeginAutoReconnect(reconnectException);
                    reconnectException = null;
                }
                else if (e.ErrorCode == 0)
                {
                    ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
                    {
                        rcScreen.Deactivate();
                    });
                }
            }
            else
            {
                NotifyConnectionDone();
            }
            // The clipboard channel is closed on every disconnect, whichever branch ran above.
            this.DisconnectClipboard();
        }

        /// <summary>
        /// Recordings ignore input control. For hosts, the view-only mode is always the opposite of
        /// HasInputControl. Clipboard sharing follows input control, and any failure there is only
        /// logged.
        /// </summary>
        private void OnSessionInputControlChanged(object sender, EventArgs e)
        {
            if (this.sessionInfo.ItemType != RemoteControlSessionInfo.ItemTypeEnum.Recording)
            {
                this.ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
                {
                    rcScreen.HasInputControl = this._rcSession.HasInputControl;
                    rcScreen.ViewOnlyMode = !this._rcSession.HasInputControl;
                    if (this.clipboardMsgServer != null)
                    {
                        try
                        {
                            this.clipboardMsgServer.EnableClipboard(this._rcSession.HasInputControl);
                        }
                        catch (Exception Exc)
                        {
                            Debug.Log.WriteWarning("OnSessionInputControlChanged caught and ignored an exception trying to EnableClipboard: {0}", Exc);
                        }
                    }
                });
            }
        }

        private void OnSessionHostMessage(object sender, RemoteControlApplication.HostMessageEventArgs e)
        {
            ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
            {
                rcScreen.ShowHostMessage("Message From Host", e.AllowOk, e.AllowDisconnect, e.WaitForConnection, e.Message);
            });
        }

        private void OnSessionPlaybackProgress(object sender, RemoteControlApplication.PlaybackProgressEventArgs e)
        {
            ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
            {
                Debug.Log.WriteInfo("OnSessionPlaybackProgress");
                // Math.Round rounds halves to even by default. Example: 12.5 becomes 12 and 13.5
                // becomes 14.
                rcScreen.PlaybackPosition = (uint)Math.Round(e.Position);
            });
        }

        private void OnSessionPlaybackStateChanged(object sender, RemoteControlApplication.PlaybackStateChangeEventArgs e)
        {
            ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
            {
                rcScreen.PlaybackState = e.PlaybackState;
            });
            lastPlaybackState = e.PlaybackState;
        }

        /// <summary>
        /// Resumes only if a seek started while playback was playing, and the flag is cleared so
        /// later seeks start fresh.
        /// </summary>
        private void OnSessionSeekComplete(object sender, EventArgs e)
        {
            if (resumeAfterSeek)
            {
                resumeAfterSeek = false;
                _rcSession.Resume();
            }
        }

        private void OnSessionTrialLicenseInformation(object sender, RemoteControlApplication.TrialLicenseInformationEventArgs e)
        {
        }

        private void OnSessionBlankHostScreenChanged(object sender, RemoteControlApplication.BlankHostScreenChangedEventArgs e)
        {
            Console.WriteLine("OnSessionBlankHostScreenChanged entered");
            this.ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
            {
                rcScreen.BlankHostScreen = e.Blank;
                Console.WriteLine("OnSessionBlankHostScreenChanged rec'd {0}", e.Blank);
            });
            Console.WriteLine("OnSessionBlankHostScreenChanged done");
        }

        /// <summary>
        /// The screen always receives the features. Initial settings are applied only for the first
        /// features event after a connection reaches Connected; later changes do not apply them
        /// again.
        /// </summary>
        private void OnSessionHostServiceFeaturesChanged(object sender, RemoteControlApplication.HostServiceFeaturesChangedEventArgs e)
        {
            this.ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
            {
                rcScreen.HostServiceFeatures = e.ServiceFeatures;
                if (this.currentState == ConnectState.Connected && !this.initSettingsApplied)
                {
                    this.ApplyInitSettings(e.ServiceFeatures);
                    this.initSettingsApplied = true;
                    this.haveFirstConnection = true;
                }
            });
        }

        private void OnSessionSuppressHostConsoleInputChanged(object sender, RemoteControlApplication.SuppressHostConsoleInputChangedEventArgs e)
        {
            this.ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
            {
                rcScreen.SuppressHostConsoleInput = e.Suppress;
            });
        }

        private void OnSessionManagedVisualEffectsChanged(object sender, RemoteControlApplication.ManagedVisualEffectsChangedEventArgs e)
        {
            this.ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
            {
                // Any non-zero set of flags is shown as managed.
                rcScreen.VisualEffectsManaged = e.Flags != 0;
            });
        }

        private void OnSessionHostVersionAvailable(object sender, RemoteControlApplication.HostVersionAvailableEventArgs e)
        {
            this.ExecIfValidScreen(delegate (IRemoteControlScreenContainer rcScreen)
            {
                rcScreen.HostVersion = e.Version;
            });
        }

        /// <summary>
        /// Accepting sets allowUntrustedCertificate and connects again. Declining marks the session
        /// Idle and closes the view.
        /// </summary>
        private void OnRemoteControlScreenContainerCertificateWarningAcknowledged(bool ContinueAsTrusted)
        {
            if (ContinueAsTrusted)
            {
                allowUntrustedCertificate = true;
                ConnectRemoteControlApplication();
            }
            else
            {
                sessionInfo.Status = RemoteControlSessionInfo.RemoteControlSessionStatus.Idle;
                _rcScreen.Deactivate();
            }
        }

        /// <summary>
        /// "[&lt;Token&gt;]" as the username means the password field holds a token. A
        /// username/password answer clears the token. If the user declined saving, any stored
        /// password is removed; a failure there is only logged. Cancelling marks the session Idle
        /// and closes the view.
        /// </summary>
        private void OnRemoteControlScreenContainerCredentialsAcknowledged(bool Continue, string Username, string Password, bool SavePermanently)
        {
            if (Continue)
            {
                if (Username == "[<Token>]")
                {
                    sessionInfo.Token = Password;
                    this.saveCredentialsOnConnect = SavePermanently;
                }
                else
                {
                    sessionInfo.Username = Username;
                    sessionInfo.Password = Password;
                    sessionInfo.Token = "";
                    this.saveCredentialsOnConnect = SavePermanently;

                    if (!this.saveCredentialsOnConnect)
                    {
                        try
                        {
                            this._rcScreen.PasswordStorage.RemovePassword(sessionInfo.GatewayAddress, sessionInfo.Username);
                        }
                        catch (System.Exception Exc)
                        {
                            Debug.Log.WriteException(2097152, Exc);
                        }
                    }
                }
                // Saving, when requested, happens later in OnSessionConnectSucceeded, and only if
                // this attempt connects.
                ConnectRemoteControlApplication();
            }
            else
            {
                sessionInfo.Status = RemoteControlSessionInfo.RemoteControlSessionStatus.Idle;
                _rcScreen.Deactivate();
            }
        }

        private void OnRemoteControlScreenContainerErrorMessageDismissed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Both reconnect flags are cleared so that closing the connection does not start a
        /// reconnect. Without a session, ConnectionClosed is raised at once. Otherwise the session
        /// is closed, and OnSessionDisconnected handles what follows.
        /// </summary>
        private void OnRemoteControlScreenContainerRequestContainerDeactivate(object sender, EventArgs e)
        {
            autoReconnectOnDisconnect = false;
            autoReconnectOnSuspend = false;
            RemoteControlApplication session = _rcSession;
            if (session == null)
            {
                NotifyConnectionDone();
            }
            else
            {
                _rcScreen.ShowProgress("Closing", "Closing Connection", "", false);
                session.Close(false);
            }
        }

        /// <summary>
        /// Under the lock, the view is marked inactive and every subscription from
        /// CreateUIContainer is removed. _rcScreen is then set to null, after which screen actions
        /// and the countdown's _rcScreen?. calls do nothing. Finally, ConnectionClosed is raised.
        /// </summary>
        private void OnRemoteControlScreenContainerIsDeactivated(object sender, EventArgs e)
        {
            criticalSection.Lock(delegate ()
            {
                containerActive = false;

                _rcScreen.ContainerIsDeactivated -= OnRemoteControlScreenContainerIsDeactivated;
                _rcScreen.RequestContainerDeactivate -= OnRemoteControlScreenContainerRequestContainerDeactivate;
                _rcScreen.CredentialsAcknowledged -= OnRemoteControlScreenContainerCredentialsAcknowledged;
                _rcScreen.CertificateWarningAcknowledged -= OnRemoteControlScreenContainerCertificateWarningAcknowledged;
                _rcScreen.ErrorMessageDismissed -= OnRemoteControlScreenContainerErrorMessageDismissed;
                _rcScreen.RequestPlay -= OnRemoteControlScreenContainerRequestPlay;
                _rcScreen.RequestPause -= OnRemoteControlScreenContainerRequestPause;
                _rcScreen.RequestSlowSpeed -= OnRemoteControlScreenContainerRequestSlowSpeed;
                _rcScreen.Request1xSpeed -= OnRemoteControlScreenContainerRequest1xSpeed;
                _rcScreen.Request2xSpeed -= OnRemoteControlScreenContainerRequest2xSpeed;
                _rcScreen.Request4xSpeed -= OnRemoteControlScreenContainerRequest4xSpeed;
                _rcScreen.RequestSeek -= OnRemoteControlScreenContainerRequestSeek;
                _rcScreen.RequestInputControl -= OnRemoteControlScreenContainerRequestInputControl;
                _rcScreen.RequestVisualEffects -= OnRemoteControlScreenContainerRequestVisualEffects;
                _rcScreen.RequestSuppressHostConsoleInput -= OnRemoteControlScreenRequestSuppressHostConsoleInput;
                _rcScreen.RequestBlankHostScreen -= OnRemoteControlScreenRequestBlankHostScreen;
                _rcScreen.RequestImmediateReconnect -= OnRemoteControlScreenRequestImmediateReconnect;
                _rcScreen.RequestQuitReconnect -= OnRemoteControlScreenRequestQuitReconnect;
                _rcScreen.RequestGetClipboard -= OnRemoteControlScreenRequestGetClipboard;
                _rcScreen.RequestPutClipboard -= OnRemoteControlScreenRequestPutClipboard;
                _rcScreen.RequestAutoShareClipboard -= OnRemoteControlScreenRequestAutoShareClipboard;
                // A running reconnect countdown ends with the view.
                autoReconnectTaskCancellationTokenSource?.Cancel();
                _rcScreen = null;
                NotifyConnectionDone();
            });
        }

        private void OnRemoteControlScreenContainerRequestPlay(object sender, EventArgs e)
        {
            ExecIfValidSession(delegate (RemoteControlApplication session)
            {
                session.Resume();
            });
        }

        private void OnRemoteControlScreenContainerRequestPause(object sender, EventArgs e)
        {
            ExecIfValidSession(delegate (RemoteControlApplication session)
            {
                session.Pause();
            });
        }

        /// <summary>
        /// The four speed handlers differ only in the factor: 0.5, 1, 2 or 4.
        /// </summary>
        private void OnRemoteControlScreenContainerRequestSlowSpeed(object sender, EventArgs e)
        {
            ExecIfValidSession(delegate (RemoteControlApplication session)
            {
                session.ChangePlaybackSpeed(0.5);
            });
        }

        private void OnRemoteControlScreenContainerRequest1xSpeed(object sender, EventArgs e)
        {
            ExecIfValidSession(delegate (RemoteControlApplication session)
            {
                session.ChangePlaybackSpeed(1);
            });
        }

        private void OnRemoteControlScreenContainerRequest2xSpeed(object sender, EventArgs e)
        {
            ExecIfValidSession(delegate (RemoteControlApplication session)
            {
                session.ChangePlaybackSpeed(2);
            });
        }

        private void OnRemoteControlScreenContainerRequest4xSpeed(object sender, EventArgs e)
        {
            ExecIfValidSession(delegate (RemoteControlApplication session)
            {
                session.ChangePlaybackSpeed(4);
            });
        }

        /// <summary>
        /// Example: while playing, the flag is set, then playback is paused and the seek is made,
        /// and OnSessionSeekComplete resumes. If already paused, playback stays paused after the
        /// seek.
        /// </summary>
        private void OnRemoteControlScreenContainerRequestSeek(object sender, uint Position)
        {
            ExecIfValidSession(delegate (RemoteControlApplication session)
            {
                resumeAfterSeek = false;
                if (lastPlaybackState == PlaybackStateEnum.psPlaying)
                {
                    resumeAfterSeek = true;
                }
                session.Pause();
                session.Seek(Position);
            });
        }

        /// <summary>
        /// Always shows the error screen with a reconnect option. With startTimer false (the
        /// suspend case), it stops there and the user must reconnect by hand. Otherwise it starts a
        /// new token source and a countdown task.
        /// </summary>
        private void BeginAutoReconnect(System.Exception e, bool startTimer = true)
        {
            _rcScreen.ShowErrorWithReconnect(e);
            reconnectImmediately = false;
            if(!startTimer)
            {
                return;
            }
            autoReconnectTaskCancellationTokenSource = new CancellationTokenSource();
            autoReconnectTask = new Task(() => {
                // Counts from 15 down to 1 with waits of one second, updating the text on each
                // step. Cancelling signals the wait handle, so the wait returns early. The
                // immediate flag is checked only between waits, so it takes effect up to one
                // second later.
                for (var i = 15;i > 0 && !autoReconnectTaskCancellationTokenSource.IsCancellationRequested && !reconnectImmediately; --i)
                {
                    _rcScreen?.UpdateReconnectProgress("Reconnecting in {0} seconds", i);
                    autoReconnectTaskCancellationTokenSource.Token.WaitHandle.WaitOne(1000);
                }

                _rcScreen?.DismissErrorWithReconnect();
                if (autoReconnectTaskCancellationTokenSource.IsCancellationRequested)
                {
                    // The token is the one given to the Task constructor, so throwing here ends
                    // the task as Canceled rather than Faulted. That is what the continuation
                    // checks.
                    autoReconnectTaskCancellationTokenSource.Token.ThrowIfCancellationRequested();
                }
                else
                {
                    // The reconnect runs on the task's thread, not the caller's.
                    ConnectRemoteControlApplication();
                }
            }, autoReconnectTaskCancellationTokenSource.Token);
            // The continuation runs whatever the outcome. A cancelled countdown closes the view,
            // and the fields are cleared so that quit and immediate-reconnect requests take their
            // no-countdown paths.
            autoReconnectTask.ContinueWith(async delegate (Task obj) {
                if (obj.IsCanceled)
                {
                    _rcScreen?.Deactivate();
                }
                autoReconnectTaskCancellationTokenSource = null;
                autoReconnectTask = null;
            });
            // The Task was created with its constructor, so it does not run until Start is called.
            autoReconnectTask.Start();
        }

        private void NotifyConnectionDone()
        {
            if (ConnectionClosed != null)
                ConnectionClosed(sessionInfo);
        }

        /// <summary>
        /// Does nothing when no session exists. The list must match the subscriptions in
        /// ConnectRemoteControlApplication. Callers set _rcSession to null right afterwards, under
        /// the lock.
        /// </summary>
        private void UnregisterSessionEvents()
        {
            if (this._rcSession != null)
            {
                this._rcSession.ConnectSucceeded -= OnSessionConnectSucceeded;
                this._rcSession.ConnectFailed -= OnSessionConnectFailed;
                this._rcSession.GeneralFailureError -= OnSessionGeneralFailureError;
                this._rcSession.ConnectionProgress -= OnSessionConnectProgress;
                this._rcSession.Disconnected -= OnSessionDisconnected;
                this._rcSession.InputControlChanged -= OnSessionInputControlChanged;
                this._rcSession.HostMessage -= OnSessionHostMessage;
                this._rcSession.PlaybackProgress -= OnSessionPlaybackProgress;
                this._rcSession.PlaybackStateChanged -= OnSessionPlaybackStateChanged;
                this._rcSession.SeekComplete -= OnSessionSeekComplete;
                this._rcSession.TrialLicenseInformation -= OnSessionTrialLicenseInformation;
                this._rcSession.ManagedVisualEffectsChanged -= OnSessionManagedVisualEffectsChanged;
                this._rcSession.BlankHostScreenChanged -= OnSessionBlankHostScreenChanged;
                this._rcSession.HostServiceFeaturesChanged -= OnSessionHostServiceFeaturesChanged;
                this._rcSession.SuppressHostConsoleInputChanged -= OnSessionSuppressHostConsoleInputChanged;
                this._rcSession.HostVersionAvailable -= OnSessionHostVersionAvailable;
                this._rcSession.PeerInfoAvailable -= OnSessionHostPeerInfoAvailable;
            }
        }

        private delegate void ValidSessionDelegate(RemoteControlApplication session);

        private delegate void ValidScreenDelegate(IRemoteControlScreenContainer rcScreen);

        /// <summary>
        /// The field is read once into a local. The action works on that reference, and nothing
        /// runs if it is null.
        /// </summary>
        private void ExecIfValidSession(ValidSessionDelegate action)
        {
            RemoteControlApplication session = _rcSession;
            if (session != null)
            {
                action(session);
            }
        }

        /// <summary>
        /// Same pattern as ExecIfValidSession, applied to the view.
        /// </summary>
        private void ExecIfValidScreen(ValidScreenDelegate action)
        {
            IRemoteControlScreenContainer rcScreen = _rcScreen;
            if (rcScreen != null)
            {
                action(rcScreen);
            }
        }

        /// <summary>
        /// Returns false only for the five listed codes and true for every other code.
        /// OnSessionDisconnected calls it only with non-zero codes.
        /// </summary>
        private bool ErrorRequiresReconnect(int errorCode)
        {
            if (errorCode == -1073430499
                || errorCode == -1073430452
                || errorCode == -1978858746
                || errorCode == -1978858748
                || errorCode == -1978924748)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only for the four listed codes; none of them appears in the
        /// ErrorRequiresReconnect list. Such a code therefore turns off shouldAutoReconnect, and
        /// the caller shows the error screen instead of starting a countdown.
        /// </summary>
        private bool ErrorCancelsAutoreconnect(int errorCode)
        {
            if (errorCode == -1073430496
                || errorCode == -1073430525
                || errorCode == -1073430518
                || errorCode == -1073430500)
            {
                return true;
            }
            return false;
        }
    }
}
