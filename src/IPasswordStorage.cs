namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// A interface for save, load and remove passwords storage handlers.
    /// Provides an interface for implementing platform specific password storage that uses security
    /// handlers with a platform API functions.
    /// </summary>
    public interface IPasswordStorage
    {
        /// <summary>
        /// The password is stored per service and username; LoadPassword returns it through an out
        /// parameter.
        /// </summary>
        void LoadPassword(string service, string username, out string password);
        void SavePassword(string service, string username, string password);
        void RemovePassword(string service, string username);
    }
}
