namespace Shared.Vpn;

/// <summary>
/// What is deployed to a VPN device, read from the JSON of a site config: the sites, the DNS
/// settings and the proxy auto-config. Equality compares every value.
/// </summary>
public class VpnDeployment
{
    public List<VpnSite> Sites { get; set; } = new();

    public List<string> DnsServers { get; set; }

    /// <summary>
    /// Plain domains, or "dns.server.&lt;ip&gt;.&lt;domain&gt;" rules.
    /// </summary>
    public List<string> SearchDomains { get; set; }

    public string ProxyAutoConfigUrl { get; set; }

    /// <summary>
    /// The policy's auto-config URL stays set in the OS after logout.
    /// </summary>
    public bool ProxyAutoConfigUrlPersist { get; set; }

    public override bool Equals(object obj) =>
        obj is VpnDeployment other && VpnSite.SameItems(Sites, other.Sites) && VpnSite.SameItems(DnsServers, other.DnsServers)
        && VpnSite.SameItems(SearchDomains, other.SearchDomains) && ProxyAutoConfigUrl == other.ProxyAutoConfigUrl
        && ProxyAutoConfigUrlPersist == other.ProxyAutoConfigUrlPersist;

    public override int GetHashCode() => HashCode.Combine(Sites?.Count, ProxyAutoConfigUrl, ProxyAutoConfigUrlPersist);
}
