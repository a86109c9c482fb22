namespace Shared.Client.Tokens;

/// <summary>
/// How a gateway carries the tunnel.
/// </summary>
public enum VpnProtocol
{
    Tls,
    Dtls
}
