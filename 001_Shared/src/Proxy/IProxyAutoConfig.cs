namespace Shared.Proxy;

/// <summary>
/// Reads and writes the proxy settings of the OS for the current user.
/// </summary>
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();

    void SetOsProxyConfig(OsProxyConfig config);
}
