/*
 * Describes one site: its routes, gateways and SPA key.
 */
namespace Shared.Client.Tokens;

public class SiteInfo
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string ShortName { get; set; }
    public string Description { get; set; }
    public List<string> Routes { get; set; }
    public List<string> ExcludedRoutes { get; set; }
    /// <summary>
    /// Only Gateways starts as an empty list, and the other lists stay null until set.
    /// </summary>
    public List<GatewayInfo> Gateways { get; set; } = new();
    public bool EntitlementBasedRouting { get; set; }
    public string SpaKey { get; set; }
    public string SpaKeyName { get; set; }
    public int ApiVersion { get; set; }
}
