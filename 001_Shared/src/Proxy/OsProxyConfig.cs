using Shared.Debug;

namespace Shared.Proxy;

/// <summary>
/// The proxy settings of the OS: the auto-config (PAC) URL, the proxy server per protocol and the
/// hosts that bypass them. A protocol without a proxy has an empty, disabled entry.
/// </summary>
public class OsProxyConfig
{
    private static readonly TimeSpan PacScriptTimeout = TimeSpan.FromSeconds(10);

    public string AutoConfigUrl { get; set; } = "";

    public bool IsAutoConfigUrlEnabled { get; set; }

    public bool IsAutoDetectSettingsEnabled { get; set; }

    public ProxyProperties HttpProxy { get; set; } = new("", "", false);

    public ProxyProperties HttpsProxy { get; set; } = new("", "", false);

    public ProxyProperties FtpProxy { get; set; } = new("", "", false);

    public ProxyProperties SocksProxy { get; set; } = new("", "", false);

    /// <summary>
    /// Host patterns separated by ';'; "&lt;local&gt;" stands for local names.
    /// </summary>
    public string ProxyOverride { get; set; } = "";

    /// <summary>
    /// How many protocols have a proxy server.
    /// </summary>
    public int TotalProxies =>
        new[] { HttpProxy, HttpsProxy, FtpProxy, SocksProxy }.Count(proxy => !string.IsNullOrEmpty(proxy?.Server));

    /// <summary>
    /// The PAC script at <see cref="AutoConfigUrl"/>; empty when auto-config is off or the script
    /// cannot be fetched.
    /// </summary>
    public string GetProxyAutoConfigScript()
    {
        if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
        {
            return string.Empty;
        }

        try
        {
            using var httpClient = new HttpClient { Timeout = PacScriptTimeout };
            return httpClient.GetStringAsync(AutoConfigUrl).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException or NotSupportedException)
        {
            Log.Warn($"Could not fetch the proxy auto-config script from '{AutoConfigUrl}': {e.Message}");
            return string.Empty;
        }
    }
}
