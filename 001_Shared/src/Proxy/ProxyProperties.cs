namespace Shared.Proxy;

/// <summary>
/// One proxy server of the OS settings; Port is kept as the settings give it.
/// </summary>
public class ProxyProperties(string server, string port, bool isEnabled)
{
    public string Server { get; } = server;

    public string Port { get; } = port;

    public bool IsEnabled { get; } = isEnabled;
}
