// Stand-in for the SDK's network client types: peer info, connect events, errors and progress.
using System;

namespace Proxy.Mono.Transport.EvvorioNetClient
{
    public class PeerConnectionInfo
    {
        public string ProcessID;
        public string WorkstationID;
        public string DisplayName;
        public string ProgramName;
        public int ProtocolVersion;
        public string Address;
        public bool AcceptedCertError;
    }

    public class PeerInfoEventArgs : EventArgs
    {
        public class NetAddress
        {
            public string Name;
        }

        public class Connection
        {
            public NetAddress Address;
        }

        public int ProcessId;
        public int WorkstationId;
        public string DisplayName;
        public string ProgramName;
        public uint AsfProtocolVersion;
        public Connection ConnectionInfo;
        public bool AcceptedCertError;
    }

    public class ConnectedEventArgs : EventArgs
    {
    }

    public class DisconnectedEventArgs : EventArgs
    {
        public DisconnectedEventArgs(int errorCode)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    public class EvvorioNetClientException : Exception
    {
        public EvvorioNetClientException(string message) : base(message) {}
    }

    /// <summary>
    /// A client error that carries the failing HRESULT.
    /// </summary>
    public class EvvorioNetClientExceptionHRESULT : EvvorioNetClientException
    {
        public EvvorioNetClientExceptionHRESULT(int errorCode, string message)
            : base(string.Format("{0} (0x{1:X8})", message, errorCode).TrimStart())
        {
            HResult = errorCode;
            ErrorCode = unchecked((uint)errorCode);
        }

        public uint ErrorCode { get; private set; }
    }

    public class CredentialsDeniedException : EvvorioNetClientException
    {
        public CredentialsDeniedException(string message) : base(message) {}
    }

    public class UntrustedCertificateException : EvvorioNetClientException
    {
        public UntrustedCertificateException(string message) : base(message) {}
    }

    public class UnsupportedRecordingFormatError : Exception
    {
        public UnsupportedRecordingFormatError(string message) : base(message) {}
    }

    public static class Asf
    {
        public enum ItemNameType
        {
            antManagedSystem
        }

        public enum MediumType
        {
            amtDefaultMon,
            amtDefaultKeyboard
        }
    }

    public static class NetSessionMgrDef
    {
        /// <summary>
        /// The steps of a connect through the gateway.
        /// </summary>
        public enum ProgressState
        {
            ConnectingToGateway,
            SecuringConnection,
            LocatingItem,
            Authenticating
        }

        public static class ProgressStateStrings
        {
            public static string ToString(ProgressState state)
            {
                switch (state)
                {
                    case ProgressState.ConnectingToGateway:
                        return "Connecting to gateway";
                    case ProgressState.SecuringConnection:
                        return "Securing connection";
                    case ProgressState.LocatingItem:
                        return "Locating item";
                    default:
                        return "Authenticating";
                }
            }
        }
    }
}
