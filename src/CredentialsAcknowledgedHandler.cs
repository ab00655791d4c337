namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// Reports whether the user chose to continue, the credentials entered, and whether to save
    /// them permanently.
    /// </summary>
    public delegate void CredentialsAcknowledgedHandler(bool continueConnect, string username, string password, bool savePermanently);
}
