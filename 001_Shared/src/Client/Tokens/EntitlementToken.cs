using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The token that entitles the user to one site: the raw token, forwarded to the site's gateways,
/// and what it says about the site and the entitlements.
/// </summary>
public class EntitlementToken
{
    [JsonIgnore]
    public string Raw { get; set; }
    public EntitlementTokenInfo TokenInfo { get; set; }
    public SiteInfo SiteInfo { get; set; }
    public SiteEntitlements SiteEntitlements { get; set; }
}
