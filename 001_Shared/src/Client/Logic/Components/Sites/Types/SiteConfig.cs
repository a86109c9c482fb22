using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// What is deployed to the VPN driver: the sites with their gateways, the DNS settings, the
/// proxy auto-config, and the client certificate (base64 PKCS#12) and CA (base64 DER) the tunnels
/// are made with.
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

    [JsonPropertyName("clientCertificate")]
    public string ClientCertificate { get; set; }

    [JsonPropertyName("caCertificate")]
    public string CaCertificate { get; set; }
}
