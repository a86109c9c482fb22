using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// What is deployed to the VPN driver: the sites with their gateways, the DNS settings and the
/// proxy auto-config.
/// </summary>
public class SiteConfig
{
    [JsonPropertyName("sites")]
    public List<Site> Sites { get; set; } = new();

    [JsonPropertyName("dnsServers")]
    public List<string> DnsServers { get; set; }

    [JsonPropertyName("searchDomains")]
    public List<string> SearchDomains { get; set; }

    [JsonPropertyName("proxyAutoConfigUrl")]
    public string ProxyAutoConfigUrl { get; set; }

    [JsonPropertyName("proxyAutoConfigUrlPersist")]
    public bool ProxyAutoConfigUrlPersist { get; set; }
}
