/*
 * Four connection states.
 */
namespace Proxy.Mono.Master.CommonMaster
{
    public enum ConnectState
    {
        /// <summary>
        /// Idle comes first, so it is the default value.
        /// </summary>
        Idle, Connecting, Connected, Disconnecting
    }
}
