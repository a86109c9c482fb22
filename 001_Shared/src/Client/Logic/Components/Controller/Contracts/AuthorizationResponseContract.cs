using Shared.Client.App;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The Controller's answer to an authorization: one entitlement token per site, a renewed claims
/// token and the policy for the client.
/// </summary>
public class AuthorizationResponseContract
{
    public List<string> EntitlementTokens { get; set; } = new();
    public string ClaimsToken { get; set; }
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
