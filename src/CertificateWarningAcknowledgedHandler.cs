/*
 * Defines a callback type that passes one flag about accepting expired certificates.
 */
namespace Proxy.Mono.Master.CommonMaster
{
    public delegate void CertificateWarningAcknowledgedHandler(bool acceptExpiredCertificates);
}
