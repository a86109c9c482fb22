namespace Shared.Client.Tokens;

/// <summary>
/// The entitlements a user has on one site.
/// </summary>
public class SiteEntitlements
{
    public string SiteName { get; set; }
    public List<Entitlement> Entitlements { get; set; } = new();

    public string ToEntitlementLogString() =>
        $"Site '{SiteName}': {Entitlements.Count} entitlement(s): {string.Join(", ", Entitlements.Select(entitlement => entitlement.Name))}";
}
