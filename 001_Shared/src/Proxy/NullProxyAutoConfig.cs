namespace Shared.Proxy;

/// <summary>
/// For a platform whose proxy settings are not managed: it reports no proxy and changes nothing.
/// </summary>
public class NullProxyAutoConfig : IProxyAutoConfig
{
    public OsProxyConfig GetOsProxyConfig() => new();

    public void SetOsProxyConfig(OsProxyConfig config)
    {
    }
}
