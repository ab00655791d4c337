// Stand-in for the SDK's remote-control session: connects through StandInGateway instead of a network.
using System;
using System.Collections.Generic;
using Proxy.Mono.Common.Host;
using Proxy.Mono.StandIn;
using Proxy.Mono.Transport.EvvorioNetClient;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.ClientSDK.EvvorioRC
{
    public enum PlaybackStateEnum
    {
        psStopped,
        psPlaying,
        psPaused
    }

    /// <summary>
    /// Plain stand-in for the renderer's display.
    /// </summary>
    public class PrxGraphicsDisplay
    {
    }

    public class HostVersionInfo
    {
        public HostVersionInfo(string version)
        {
            this.version = version;
        }

        public override string ToString()
        {
            return version;
        }

        private readonly string version;
    }

    public class RemoteControlApplication
    {
        public class ConnectedEventArgs : EventArgs
        {
        }

        public class ErrorEventArgs : EventArgs
        {
            public Exception Exception;
            public string SupportedAuthMethods = "";
            public Dictionary<string, string> PimSignonInfo;
            public bool SupportsTokenauth;
        }

        public class ConnectionProgressEventArgs : EventArgs
        {
            public NetSessionMgrDef.ProgressState Progress;
        }

        public class DisconnectedEventArgs : EventArgs
        {
            public int ErrorCode;
        }

        public class HostMessageEventArgs : EventArgs
        {
            public string Message;
            public bool AllowOk;
            public bool AllowDisconnect;
            public bool WaitForConnection;
        }

        public class PlaybackProgressEventArgs : EventArgs
        {
            public double Position;
        }

        public class PlaybackStateChangeEventArgs : EventArgs
        {
            public PlaybackStateEnum PlaybackState;
        }

        public class TrialLicenseInformationEventArgs : EventArgs
        {
        }

        public class ManagedVisualEffectsChangedEventArgs : EventArgs
        {
            public VisualEffectsFlags Flags;
        }

        public class BlankHostScreenChangedEventArgs : EventArgs
        {
            public bool Blank;
        }

        public class HostServiceFeaturesChangedEventArgs : EventArgs
        {
            public uint ServiceFeatures;
        }

        public class SuppressHostConsoleInputChangedEventArgs : EventArgs
        {
            public bool Suppress;
        }

        public class HostVersionAvailableEventArgs : EventArgs
        {
            public HostVersionInfo Version;
        }

        public event EventHandler<ConnectedEventArgs> ConnectSucceeded;
        public event EventHandler<ErrorEventArgs> ConnectFailed;
        public event EventHandler<ErrorEventArgs> GeneralFailureError;
        public event EventHandler<ConnectionProgressEventArgs> ConnectionProgress;
        public event EventHandler<DisconnectedEventArgs> Disconnected;
        public event EventHandler InputControlChanged;
        public event EventHandler<HostMessageEventArgs> HostMessage;
        public event EventHandler<PlaybackProgressEventArgs> PlaybackProgress;
        public event EventHandler<PlaybackStateChangeEventArgs> PlaybackStateChanged;
        public event EventHandler SeekComplete;
#pragma warning disable 67 // the stand-in gateway has no trial licences to report
        public event EventHandler<TrialLicenseInformationEventArgs> TrialLicenseInformation;
#pragma warning restore 67
        public event EventHandler<ManagedVisualEffectsChangedEventArgs> ManagedVisualEffectsChanged;
        public event EventHandler<BlankHostScreenChangedEventArgs> BlankHostScreenChanged;
        public event EventHandler<HostServiceFeaturesChangedEventArgs> HostServiceFeaturesChanged;
        public event EventHandler<SuppressHostConsoleInputChangedEventArgs> SuppressHostConsoleInputChanged;
        public event EventHandler<HostVersionAvailableEventArgs> HostVersionAvailable;
        public event EventHandler<PeerInfoEventArgs> PeerInfoAvailable;

        public RemoteControlApplication(ICryptoV6 crypto, object owner)
        {
        }

        public PrxGraphicsDisplay Display { get; set; }
        public bool AllowUntrustedCertificate { get; set; }
        public OutboundManager Outbound { get; } = new OutboundManager();
        public bool ViewOnly { get; set; }
        public VisualEffectsFlags InitialVisualEffects { get; set; }
        public bool HasInputControl { get; private set; }
        public uint RecordingSessionLength { get; private set; }

        /// <summary>
        /// The playback speed last asked for, so that tests can see it.
        /// </summary>
        public double PlaybackSpeed { get; private set; } = 1;

        public void ConnectToHostViaGateway(string protocol, string address, int port, string itemKey, string username, string password)
        {
            Connect(protocol, address, port, itemKey, username, password, false);
        }

        public void ConnectToRecordingSessionViaGateway(string protocol, string address, int port, string itemKey, string username, string password)
        {
            Connect(protocol, address, port, itemKey, username, password, true);
        }

        public void RequestBlankHostScreen(bool blank)
        {
            if (item != null)
                Raise(BlankHostScreenChanged, new BlankHostScreenChangedEventArgs { Blank = blank });
        }

        public void RequestSuppressHostConsoleInput(bool suppress)
        {
            if (item != null)
                Raise(SuppressHostConsoleInputChanged, new SuppressHostConsoleInputChangedEventArgs { Suppress = suppress });
        }

        public void RequestDisableVisualEffects(VisualEffectsFlags flags, bool persist)
        {
            if (item != null)
                Raise(ManagedVisualEffectsChanged, new ManagedVisualEffectsChangedEventArgs { Flags = flags });
        }

        public void TakeInputControl(bool force)
        {
            SetInputControl(true);
        }

        public void ReleaseInputControl()
        {
            SetInputControl(false);
        }

        public void Resume()
        {
            SetPlaybackState(PlaybackStateEnum.psPlaying);
        }

        public void Pause()
        {
            SetPlaybackState(PlaybackStateEnum.psPaused);
        }

        public void ChangePlaybackSpeed(double speed)
        {
            if (item != null)
                PlaybackSpeed = speed;
        }

        public void Seek(uint position)
        {
            if (item == null)
                return;
            Raise(PlaybackProgress, new PlaybackProgressEventArgs { Position = position });
            if (SeekComplete != null)
                SeekComplete(this, EventArgs.Empty);
        }

        public void Close(bool force)
        {
            Disconnect(0);
        }

        /// <summary>
        /// Host side: the host shows a message to the viewer.
        /// </summary>
        internal void ReceiveHostMessage(HostMessageEventArgs message)
        {
            Raise(HostMessage, message);
        }

        /// <summary>
        /// Host side: a general failure with the code, then a disconnect with it.
        /// </summary>
        internal void Fail(int errorCode)
        {
            Raise(GeneralFailureError, new ErrorEventArgs { Exception = new EvvorioNetClientExceptionHRESULT(errorCode, "Host failure") });
            Disconnect(errorCode);
        }

        /// <summary>
        /// Ends the connection and reports the code; after this it is gone from its item.
        /// </summary>
        internal void Disconnect(int errorCode)
        {
            if (item == null)
                return;
            item.Connections.Remove(this);
            item = null;
            HasInputControl = false;
            Raise(Disconnected, new DisconnectedEventArgs { ErrorCode = errorCode });
        }

        private void Connect(string protocol, string address, int port, string itemKey, string username, string password, bool recording)
        {
            Progress(NetSessionMgrDef.ProgressState.ConnectingToGateway);
            StandInGateway gateway = StandInGateway.Find(address, port);
            if (gateway == null)
            {
                Refuse(new EvvorioNetClientExceptionHRESULT(StandInGateway.NoGatewayError, "No gateway at " + address + ":" + port));
                return;
            }
            bool acceptedCertError = false;
            if (protocol == "WSS")
            {
                Progress(NetSessionMgrDef.ProgressState.SecuringConnection);
                if (!gateway.CertificateTrusted)
                {
                    if (!AllowUntrustedCertificate)
                    {
                        Refuse(new UntrustedCertificateException("The gateway's certificate is not trusted"));
                        return;
                    }
                    acceptedCertError = true;
                }
            }
            Progress(NetSessionMgrDef.ProgressState.LocatingItem);
            StandInItem found = recording ? (StandInItem)gateway.FindRecording(itemKey) : gateway.FindHost(itemKey);
            if (found == null)
            {
                Refuse(new EvvorioNetClientExceptionHRESULT(StandInGateway.NoSuchItemError, "No such item: " + itemKey));
                return;
            }
            Progress(NetSessionMgrDef.ProgressState.Authenticating);
            if (!found.Accepts(username, password))
            {
                StandInHost signonHost = found as StandInHost;
                Raise(ConnectFailed, new ErrorEventArgs
                {
                    Exception = new CredentialsDeniedException("Credentials denied"),
                    SupportedAuthMethods = found.TakesToken ? "ACCESSTOKEN" : "",
                    SupportsTokenauth = found.TakesToken,
                    PimSignonInfo = signonHost == null ? null : signonHost.SignonInfo
                });
                return;
            }

            item = found;
            item.Connections.Add(this);
            StandInRecording playback = found as StandInRecording;
            if (playback != null)
            {
                RecordingSessionLength = playback.LengthMilliseconds;
                Raise(ConnectSucceeded, new ConnectedEventArgs());
                SetPlaybackState(PlaybackStateEnum.psStopped);
                if (!playback.FormatSupported)
                    Raise(GeneralFailureError, new ErrorEventArgs { Exception = new UnsupportedRecordingFormatError("Unsupported recording format") });
                return;
            }

            StandInHost host = (StandInHost)found;
            Raise(ConnectSucceeded, new ConnectedEventArgs());
            Raise(HostVersionAvailable, new HostVersionAvailableEventArgs { Version = new HostVersionInfo(host.Version) });
            Raise(PeerInfoAvailable, new PeerInfoEventArgs
            {
                DisplayName = host.Name,
                ConnectionInfo = new PeerInfoEventArgs.Connection { Address = new PeerInfoEventArgs.NetAddress { Name = gateway.Address } },
                AcceptedCertError = acceptedCertError
            });
            Raise(HostServiceFeaturesChanged, new HostServiceFeaturesChangedEventArgs { ServiceFeatures = host.ServiceFeatures });
            Raise(ManagedVisualEffectsChanged, new ManagedVisualEffectsChangedEventArgs { Flags = InitialVisualEffects });
            SetInputControl(true);
        }

        private void SetInputControl(bool take)
        {
            if (item == null || ViewOnly || HasInputControl == take)
                return;
            HasInputControl = take;
            if (InputControlChanged != null)
                InputControlChanged(this, EventArgs.Empty);
        }

        private void SetPlaybackState(PlaybackStateEnum state)
        {
            if (item != null)
                Raise(PlaybackStateChanged, new PlaybackStateChangeEventArgs { PlaybackState = state });
        }

        private void Progress(NetSessionMgrDef.ProgressState state)
        {
            Raise(ConnectionProgress, new ConnectionProgressEventArgs { Progress = state });
        }

        private void Refuse(Exception exception)
        {
            Raise(ConnectFailed, new ErrorEventArgs { Exception = exception });
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null)
                handler(this, args);
        }

        // the item this session is connected to, null when not connected
        private StandInItem item;
    }
}
