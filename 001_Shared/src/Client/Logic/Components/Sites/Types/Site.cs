using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// A site the user is entitled to, with the address allocated to the client there, its gateways
/// and what is routed to it. It is deployed to the VPN driver as part of a <see cref="SiteConfig"/>.
/// </summary>
public class Site
{
    [JsonConstructor]
    public Site(string name, string shortName, string allocatedIpv4, string allocatedIpv6, List<Shared.Client.Logic.Components.Gateway.Types.Gateway> gateways,
                bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
    {
        Name = name;
        ShortName = shortName;
        AllocatedIpv4 = allocatedIpv4;
        AllocatedIpv6 = allocatedIpv6;
        Gateways = gateways;
        EntitlementBasedRouting = entitlementBasedRouting;
        Routes = routes;
        ExcludedRoutes = excludedRoutes;
        SpaConfigWithMode = spaConfigWithMode;
    }

    [JsonPropertyName("name")]
    public string Name { get; }

    [JsonPropertyName("shortName")]
    public string ShortName { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    [JsonPropertyName("entitlementCount")]
    public int EntitlementCount { get; set; }

    [JsonPropertyName("ip4")]
    public string AllocatedIpv4 { get; }

    [JsonPropertyName("ip6")]
    public string AllocatedIpv6 { get; }

    [JsonPropertyName("gateways")]
    public List<Shared.Client.Logic.Components.Gateway.Types.Gateway> Gateways { get; }

    [JsonPropertyName("entitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; }

    [JsonPropertyName("routes")]
    public List<string> Routes { get; }

    [JsonPropertyName("excludedRoutes")]
    public List<string> ExcludedRoutes { get; }

    [JsonPropertyName("spaConfigWithMode")]
    public SpaConfigWithMode SpaConfigWithMode { get; }
}
