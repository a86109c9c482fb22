using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in in the browser with OpenID Connect: the browser starts at RedirectUrl and the token
/// comes back to the client; a refresh token lets the client sign in again without the browser.
/// </summary>
public class OidcProvider : IdentityProvider
{
    public const string ProviderType = "oidc";

    public string RedirectUrl { get; set; }

    [JsonIgnore]
    public string Token { get; set; }

    [JsonIgnore]
    public string RefreshToken { get; set; }

    public string Username { get; set; }

    [JsonIgnore]
    public bool HasTokens => !string.IsNullOrEmpty(Token) || !string.IsNullOrEmpty(RefreshToken);

    public override bool RequireUiAction => true;

    protected override string Type => ProviderType;

    public void UpdateDetails(ProviderNameObject details)
    {
        RedirectUrl = details.RedirectUrl;
    }

    public override void DiscardToken(bool discardAll = false)
    {
        Token = null;
        if (discardAll)
        {
            RefreshToken = null;
        }
    }

    protected override void FillAuthenticationContract(LoginContract contract)
    {
        contract.IdToken = Token;
        contract.RefreshToken = Token == null ? RefreshToken : null;
        contract.Username = Username;
    }

    public override string CreateDistinguishedOnBoardingCookieKey() => Username?.ToLowerInvariant();
}
