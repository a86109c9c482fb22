/*
 * Holds what an authorization returns: site entitlement tokens and the client policy. It is
 * mutable and filled property by property.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// What an authorization gives: the entitlement tokens of the sites and the client policy.
/// </summary>
public class AuthorizationData
{
    /// <summary>
    /// The two lists start empty, but the other references stay null until they are set.
    /// </summary>
    public List<EntitlementToken> Tokens { get; set; } = new();
    public List<SiteEntitlements> SiteEntitlements { get; set; } = new();
    public ClaimsToken ClaimsToken { get; set; }
    public List<object> RingfenceRules { get; set; }
    public string ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigPersist { get; set; }
    public string TrustedNetworkCheckDnsSuffix { get; set; }
    public ControllerDefinedClientSettings ClientSettings { get; set; }
    public ProfileSettingsContract ProfileSettings { get; set; }
    public string HelpUrl { get; set; }
    public string MessageOfTheDay { get; set; }
    public string ClientUpdateUrl { get; set; }
    public bool ForceClientUpdate { get; set; }
}
