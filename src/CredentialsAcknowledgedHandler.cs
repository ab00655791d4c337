namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// Reports the credentials the user entered, whether to keep them, and whether expired
    /// certificates may be accepted.
    /// </summary>
    public delegate void CredentialsAcknowledgedHandler(bool saveCredentials, string username, string password, bool acceptExpiredCertificates);
}
