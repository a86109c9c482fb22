using Shared.Client.Resources;
using Shared.Ssl.Exceptions;

namespace Shared.Vpn;

public static class VpnErrorCodeExtensions
{
    public static bool IsBadClientCertificate(this VpnErrorCode code) => code == VpnErrorCode.BadClientCertificate;

    /// <summary>
    /// The IOException that a failed connection with this code raises: an invalid CA or server
    /// certificate, an unresolved name, or a failed connection.
    /// </summary>
    public static Exception ToException(this VpnErrorCode code)
    {
        return code switch
        {
            VpnErrorCode.BadCACertificate => new CertificateInvalidException(ca: true),
            VpnErrorCode.BadServerCertificate or VpnErrorCode.ServerNameError or VpnErrorCode.CrlMissing
                or VpnErrorCode.CrlCertRevoked => new CertificateInvalidException(),
            VpnErrorCode.DnsNotResolved => new DnsNotResolvedException(I18NHelper.Localize("Exception.ConnectionFail")),
            _ => new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"))
        };
    }
}
