using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in in the browser with SAML: the browser starts at RedirectUrl and the SAML response comes
/// back to the client as Token.
/// </summary>
public class SamlProvider : IdentityProvider
{
    public const string ProviderType = "saml";

    public string RedirectUrl { get; set; }

    [JsonIgnore]
    public string Token { get; set; }

    public string Username { get; set; }

    public override bool RequireUiAction => true;

    protected override string Type => ProviderType;

    public override void DiscardToken(bool discardAll = false)
    {
        Token = null;
    }

    protected override void FillAuthenticationContract(LoginContract contract)
    {
        contract.SamlResponse = Token;
        contract.Username = Username;
    }

    public override string CreateDistinguishedOnBoardingCookieKey() => Username?.ToLowerInvariant();
}
