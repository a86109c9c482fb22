using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Gets OpenID Connect tokens through the browser. With a refresh token, and no user switch, the
/// Controller renews the sign-in without the user. A refresh token from the browser is stored
/// under the provider's name for later sign-ins.
/// </summary>
public class OidcHandler : ProviderHandler
{
    private readonly OidcProvider _provider;

    public OidcHandler(ExternalAuthenticationHandler externalAuthenticationHandler, OidcProvider provider, ISecureStorage secureStorage)
        : base(externalAuthenticationHandler, null, (idToken, refreshToken) =>
        {
            provider.Token = idToken;
            if (!string.IsNullOrEmpty(refreshToken))
            {
                provider.RefreshToken = refreshToken;
                secureStorage.StoreOidcRefreshToken(provider.Name,
                    new OidcRefreshToken { Username = provider.Username, RefreshToken = refreshToken }.ToJson());
            }
        })
    {
        _provider = provider;
    }

    public override bool RenewToken(Action onCompleted, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing)
    {
        if (!switchUser && !string.IsNullOrEmpty(_provider.RefreshToken))
        {
            return true;
        }

        NavigateToSignIn(_provider.RedirectUrl, liveAppInstance, onCompleted, switchUser);
        return false;
    }

    /// <summary>
    /// Opens the browser again, for a sign-in that the user did not finish.
    /// </summary>
    public void Retry(bool switchUser, Guid? liveAppInstance)
    {
        NavigateToSignIn(_provider.RedirectUrl, liveAppInstance, null, switchUser);
    }
}
