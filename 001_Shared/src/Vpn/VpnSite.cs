using Shared.Client.Spa;

namespace Shared.Vpn;

/// <summary>
/// One deployed site, read from the site config's site entry: the addresses allocated to the
/// client there, its gateways and what is routed to it. Equality compares every value.
/// </summary>
public class VpnSite
{
    public string Name { get; set; }

    public string Ip4 { get; set; }

    public string Ip6 { get; set; }

    public List<string> Routes { get; set; } = new();

    public List<string> ExcludedRoutes { get; set; } = new();

    public List<VpnGateway> Gateways { get; set; } = new();

    public SpaConfigWithMode SpaConfigWithMode { get; set; }

    public bool EntitlementBasedRouting { get; set; }

    public override bool Equals(object obj) =>
        obj is VpnSite other && Name == other.Name && Ip4 == other.Ip4 && Ip6 == other.Ip6
        && SameItems(Routes, other.Routes) && SameItems(ExcludedRoutes, other.ExcludedRoutes)
        && SameItems(Gateways, other.Gateways) && EntitlementBasedRouting == other.EntitlementBasedRouting
        && SpaConfigWithMode?.Mode == other.SpaConfigWithMode?.Mode && SpaConfigWithMode?.Name == other.SpaConfigWithMode?.Name
        && SpaConfigWithMode?.Key == other.SpaConfigWithMode?.Key;

    public override int GetHashCode() => HashCode.Combine(Name, Ip4, Ip6);

    internal static bool SameItems<T>(List<T> items, List<T> others) => (items ?? []).SequenceEqual(others ?? []);
}
