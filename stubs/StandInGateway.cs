// Stand-in for the gateway server and the hosts and recordings behind it; tests and the example set it up.
using System;
using System.Collections.Generic;
using Proxy.Mono.ClientSDK.EvvorioRC;
using Proxy.Mono.Common.EvvorioClipboard;

namespace Proxy.Mono.StandIn
{
    public class StandInGateway
    {
        /// <summary>
        /// The stand-in's own error codes: nothing listens at the address, the gateway has no
        /// such item, a channel's credentials were denied.
        /// </summary>
        public const int NoGatewayError = unchecked((int)0x8007274D);
        public const int NoSuchItemError = unchecked((int)0x80070002);
        public const int AccessDeniedError = unchecked((int)0x80070005);

        /// <summary>
        /// The local clipboard's text (there is no desktop clipboard here).
        /// </summary>
        public static string LocalClipboard;

        /// <summary>
        /// Registers a gateway at the address (any case) and port, replacing one already there.
        /// </summary>
        public static StandInGateway Register(string address, int port, bool certificateTrusted)
        {
            StandInGateway gateway = new StandInGateway(address, certificateTrusted);
            lock (gateways)
            {
                gateways[Key(address, port)] = gateway;
            }
            return gateway;
        }

        public static StandInGateway Find(string address, int port)
        {
            StandInGateway gateway;
            lock (gateways)
            {
                gateways.TryGetValue(Key(address, port), out gateway);
            }
            return gateway;
        }

        /// <summary>
        /// Removes every gateway.
        /// </summary>
        public static void Clear()
        {
            lock (gateways)
            {
                gateways.Clear();
            }
        }

        private StandInGateway(string address, bool certificateTrusted)
        {
            Address = address;
            CertificateTrusted = certificateTrusted;
        }

        public string Address { get; private set; }
        public bool CertificateTrusted { get; private set; }

        /// <summary>
        /// Adds a host; username and password make its account, token its access token (either may be null).
        /// </summary>
        public StandInHost AddHost(string key, string name, string username, string password, string token)
        {
            StandInHost host = new StandInHost { Name = name, Username = username, Password = password, Token = token };
            hosts[key] = host;
            return host;
        }

        public StandInRecording AddRecording(string key, string name, string username, string password, string token, uint lengthMilliseconds)
        {
            StandInRecording recording = new StandInRecording { Name = name, Username = username, Password = password, Token = token, LengthMilliseconds = lengthMilliseconds };
            recordings[key] = recording;
            return recording;
        }

        public StandInHost FindHost(string key)
        {
            StandInHost host;
            hosts.TryGetValue(key, out host);
            return host;
        }

        public StandInRecording FindRecording(string key)
        {
            StandInRecording recording;
            recordings.TryGetValue(key, out recording);
            return recording;
        }

        private static string Key(string address, int port)
        {
            return address + ":" + port;
        }

        private static readonly Dictionary<string, StandInGateway> gateways = new Dictionary<string, StandInGateway>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, StandInHost> hosts = new Dictionary<string, StandInHost>();
        private readonly Dictionary<string, StandInRecording> recordings = new Dictionary<string, StandInRecording>();
    }

    /// <summary>
    /// A host or recording behind the gateway, with its account or access token and its live connections.
    /// </summary>
    public class StandInItem
    {
        public string Name;
        public string Username;
        public string Password;
        public string Token;
        public readonly List<RemoteControlApplication> Connections = new List<RemoteControlApplication>();

        public bool TakesToken
        {
            get { return !string.IsNullOrEmpty(Token); }
        }

        /// <summary>
        /// The user name "[&lt;Token&gt;]" signs in with the token as password; any other must match the account.
        /// </summary>
        public bool Accepts(string username, string password)
        {
            if (username == "[<Token>]")
                return TakesToken && password == Token;
            return Username != null && username == Username && password == Password;
        }
    }

    public class StandInHost : StandInItem
    {
        public uint ServiceFeatures;
        public string Version = "";
        /// <summary>
        /// Sign-on info for token users (PIMSignonURL, PIMSignonCompleteURL, PIMSignonCookie), or null.
        /// </summary>
        public Dictionary<string, string> SignonInfo;
        public string ClipboardText = "";
        public readonly List<ClipboardMessageServer> ClipboardChannels = new List<ClipboardMessageServer>();

        public void SendMessage(string text, bool allowOk, bool allowDisconnect, bool waitForConnection)
        {
            foreach (RemoteControlApplication connection in Connections.ToArray())
                connection.ReceiveHostMessage(new RemoteControlApplication.HostMessageEventArgs
                {
                    Message = text, AllowOk = allowOk, AllowDisconnect = allowDisconnect, WaitForConnection = waitForConnection
                });
        }

        /// <summary>
        /// A general failure with the code, then a disconnect with it, on every connection.
        /// </summary>
        public void Fail(int errorCode)
        {
            foreach (RemoteControlApplication connection in Connections.ToArray())
                connection.Fail(errorCode);
        }

        /// <summary>
        /// A disconnect with the code only, on every connection.
        /// </summary>
        public void Drop(int errorCode)
        {
            foreach (RemoteControlApplication connection in Connections.ToArray())
                connection.Disconnect(errorCode);
        }
    }

    public class StandInRecording : StandInItem
    {
        public uint LengthMilliseconds;
        public bool FormatSupported = true;
    }
}
