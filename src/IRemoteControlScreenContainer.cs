using System;
using System.Collections.Generic;

using Proxy.Mono.ClientSDK.EvvorioRC;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// Representation of a container object that the remote control container master
    /// should be able to control, regardless of framework.
    /// </summary>
    public interface IRemoteControlScreenContainer
    {
        /// <summary>
        /// Event handler that should be used when the container requests for the whole
        /// container screen to be deactivated.
        /// </summary>
        event EventHandler RequestContainerDeactivate;

        /// <summary>
        /// Event handler that should be used when the container has been deactivated and the container
        /// master resources can be reclaimed.
        /// </summary>
        event EventHandler ContainerIsDeactivated;

        /// <summary>
        /// Replies to the prompts raised by AskForCredentials, AskForPIMCredentials,
        /// CertificateWarning and ShowError, letting the master resume after the user acts.
        /// </summary>
        event CredentialsAcknowledgedHandler CredentialsAcknowledged;
        event CertificateWarningAcknowledgedHandler CertificateWarningAcknowledged;
        event EventHandler ErrorMessageDismissed;

        /// <summary>
        /// Playback controls, meaningful when PlaybackMode has been set; the container reports
        /// requests and the master answers through PlaybackState and PlaybackPosition.
        /// </summary>
        event EventHandler RequestPause;
        event EventHandler RequestPlay;
        event EventHandler RequestSlowSpeed;
        event EventHandler Request1xSpeed;
        event EventHandler Request2xSpeed;
        event EventHandler Request4xSpeed;
        /// <summary>
        /// The uint argument is the requested position, of the same type as PlaybackPosition and
        /// PlaybackSessionLength.
        /// </summary>
        event EventHandler<uint> RequestSeek;

        /// <summary>
        /// The bool carries the input control state being requested; the outcome is reported back
        /// through HasInputControl.
        /// </summary>
        event EventHandler<bool> RequestInputControl;

        /// <summary>
        /// Host option requests; the bool carries the state being requested, matching the
        /// VisualEffectsManaged, SuppressHostConsoleInput and BlankHostScreen setters.
        /// </summary>
        event EventHandler<bool> RequestVisualEffects;
        event EventHandler<bool> RequestSuppressHostConsoleInput;
        event EventHandler<bool> RequestBlankHostScreen;

        event EventHandler RequestQuitReconnect;
        event EventHandler RequestImmediateReconnect;

        /// <summary>
        /// Clipboard requests, relevant once IsClipboardConnected has been set; the bool for auto
        /// sharing carries the requested state.
        /// </summary>
        event EventHandler RequestGetClipboard;
        event EventHandler RequestPutClipboard;
        event EventHandler<bool> RequestAutoShareClipboard;

        /// <summary>
        /// Gets the display object to use for displaying the host screenfeed.
        /// </summary>
        PrxGraphicsDisplay Display { get; }

        /// <summary>
        /// Sets the outbound manager to be used by the container, if direct connection is not possible.
        /// </summary>
        OutboundManager OutboundMgr { set; }

        /// <summary>
        /// Gets the container-wide password storage.
        /// </summary>
        IPasswordStorage PasswordStorage { get; }

        /// <summary>
        /// Flags to indicate that this container is controlling a playback device,
        /// rather than a live "connected" session, and makes certain controls available.
        /// </summary>
        bool PlaybackMode { set; }

        /// <summary>
        /// Updates the values in the display controls related to managing the playback
        /// slider.
        /// </summary>
        uint PlaybackSessionLength { set; }

        /// <summary>
        /// Updates the position of the playback slider
        /// </summary>
        uint PlaybackPosition { set; }

        /// <summary>
        /// Indicates that the container has input control over the host or not.
        /// </summary>
        bool HasInputControl { set; }

        /// <summary>
        /// Value indicating that the clipboard connection has connected successfully
        /// and that clipboard operations are now available in the container. 
        /// </summary>
        bool IsClipboardConnected { set; }

        /// <summary>
        /// Value indicating that the host is managing the visual effects, rather than
        /// being overridden by the container.
        /// </summary>
        bool VisualEffectsManaged { set; }

        /// <summary>
        /// Indicates whether the host screen is being blank or not.
        /// </summary>
        bool BlankHostScreen { set; }

        /// <summary>
        /// Indicates the host's primary service features.
        /// </summary>
        uint HostServiceFeatures { set; }

        /// <summary>
        /// Indicates whether client console input should be suppressed on the host or not.
        /// <remarks>
        /// Suppressing console input on the host allows the client to operate even when no
        /// user is logged in.
        /// </remarks>
        /// </summary>
        bool SuppressHostConsoleInput { set; }

        /// <summary>
        /// Value which indicates that the input controls over the host should
        /// be disabled, as the contact is in a view only mode.
        /// </summary>
        bool ViewOnlyMode { set; }

        /// <summary>
        /// Sets the playback state.
        /// </summary>
        PlaybackStateEnum PlaybackState { set; }

        /// <summary>
        /// Sets the host version information.
        /// </summary>
        HostVersionInfo HostVersion { set; }

        /// <summary>
        /// Activates the container, and makes it ready to show.
        /// </summary>
        void Activate();

        /// <summary>
        /// Deactivates the container, with the knowledge that the container may not be 
        /// shown again.
        /// </summary>
        void Deactivate();

        /// <summary>
        /// Generates the cryptography instance to be used for the remote control session.
        /// </summary>
        ICryptoV6 GenerateCryptography();

        /// <summary>
        /// Called by the master as the connection advances so the container can show the current
        /// state.
        /// </summary>
        void UpdateConnectState(ConnectState state);
        /// <summary>
        /// The user's answer to this prompt, and to AskForPIMCredentials, is reported back through
        /// CredentialsAcknowledged.
        /// </summary>
        void AskForCredentials(RemoteControlSessionInfo sinfo);
        void AskForPIMCredentials(Dictionary<string, string> decoded_data);
        /// <summary>
        /// The user's response is reported back through CertificateWarningAcknowledged.
        /// </summary>
        void CertificateWarning();
        /// <summary>
        /// showClose decides whether the user is offered a way to close the error; dismissal is
        /// reported through ErrorMessageDismissed.
        /// </summary>
        void ShowError(Exception errorInfo, bool showClose);
        /// <summary>
        /// Pairs with DismissErrorWithReconnect and UpdateReconnectProgress; the user's choice
        /// comes back through RequestQuitReconnect or RequestImmediateReconnect.
        /// </summary>
        void ShowErrorWithReconnect(Exception errorInfo);
        /// <summary>
        /// Because args is a params array, callers may pass no extra arguments, in which case args
        /// arrives as an empty array rather than null.
        /// </summary>
        void UpdateReconnectProgress(String message, params object[] args);
        void DismissErrorWithReconnect();
        /// <summary>
        /// The default of canCancel is compiled into each calling assembly, so changing it here
        /// only affects callers once they are rebuilt; callers that omit it get a cancellable
        /// progress display.
        /// </summary>
        void ShowProgress(string title, string detail, string busyText, bool canCancel = true);
        void ShowHostMessage(string title, bool allowOk, bool allowDisconnect, bool waitForConnection, string message);
    }
}
