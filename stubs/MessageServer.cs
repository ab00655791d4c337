// Stand-in for the SDK's message channels to a host, the clipboard channel among them, through StandInGateway.
using System;
using Proxy.Mono.StandIn;
using Proxy.Mono.Transport.EvvorioNetClient;

namespace Proxy.Mono.Transport.MsgServer
{
    public class MessageServer
    {
        public event EventHandler<ConnectedEventArgs> ConnectSucceeded;
        public event EventHandler<DisconnectedEventArgs> Disconnected;

        public bool AutoStart { get; set; }

        /// <summary>
        /// Opens the channel to the host; ConnectSucceeded, or Disconnected with the refusal's code.
        /// </summary>
        public void Connect(string protocol, int port, string channel, string address, Asf.ItemNameType itemType, string itemKey,
                            string username, string password, Asf.MediumType display, Asf.MediumType keyboard, int flags)
        {
            StandInGateway gateway = StandInGateway.Find(address, port);
            StandInHost found = gateway == null ? null : gateway.FindHost(itemKey);
            if (found == null || !found.Accepts(username, password))
            {
                int code = gateway == null ? StandInGateway.NoGatewayError : found == null ? StandInGateway.NoSuchItemError : StandInGateway.AccessDeniedError;
                if (Disconnected != null)
                    Disconnected(this, new DisconnectedEventArgs(code));
                return;
            }
            Host = found;
            Opened();
            if (ConnectSucceeded != null)
                ConnectSucceeded(this, new ConnectedEventArgs());
        }

        public void Disconnect()
        {
            if (Host == null)
                return;
            Closed();
            Host = null;
            if (Disconnected != null)
                Disconnected(this, new DisconnectedEventArgs(0));
        }

        protected virtual void Opened()
        {
        }

        protected virtual void Closed()
        {
        }

        /// <summary>
        /// The host the channel is open to, null when closed.
        /// </summary>
        protected StandInHost Host { get; private set; }
    }
}

namespace Proxy.Mono.Common.EvvorioClipboard
{
    public class ClipboardMessageServer : Proxy.Mono.Transport.MsgServer.MessageServer
    {
        public ClipboardMessageServer(object owner)
        {
        }

        public bool AutoShareClipboard { get; set; }

        public void EnableClipboard(bool enable)
        {
            enabled = enable;
        }

        /// <summary>
        /// Copies the host's clipboard text to the local clipboard, while enabled.
        /// </summary>
        public void GetClipboard()
        {
            if (enabled && Host != null)
                StandInGateway.LocalClipboard = Host.ClipboardText;
        }

        /// <summary>
        /// Copies the local clipboard text to the host, while enabled.
        /// </summary>
        public void PutClipboard()
        {
            if (enabled && Host != null)
                Host.ClipboardText = StandInGateway.LocalClipboard;
        }

        protected override void Opened()
        {
            Host.ClipboardChannels.Add(this);
        }

        protected override void Closed()
        {
            Host.ClipboardChannels.Remove(this);
        }

        private bool enabled;
    }
}
