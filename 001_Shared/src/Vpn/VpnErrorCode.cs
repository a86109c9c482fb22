namespace Shared.Vpn;

/// <summary>
/// Why a tunnel to a gateway failed, as the native shim and the VPN driver report it.
/// </summary>
public enum VpnErrorCode
{
    None = 0,
    BadClientCertificate = 1,
    BadServerCertificate = 2,
    BadCACertificate = 3,
    ServerNameError = 4,
    CrlMissing = 5,
    CrlCertRevoked = 6,
    DnsNotResolved = 7,
    ConnectionFailed = 8
}
