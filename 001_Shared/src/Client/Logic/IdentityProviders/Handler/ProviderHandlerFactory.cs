using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Creates the provider handler for an identity provider whose sign-in needs the browser.
/// </summary>
public class ProviderHandlerFactory(ExternalAuthenticationHandler externalAuthenticationHandler, ISecureStorage secureStorage)
{
    /// <summary>
    /// Null for a provider that the client signs in again without the user (credentials,
    /// certificate).
    /// </summary>
    public ProviderHandler CreateProviderHandler(IdentityProvider provider)
    {
        return provider switch
        {
            SamlProvider samlProvider => new SamlHandler(externalAuthenticationHandler, samlProvider),
            OidcProvider oidcProvider => new OidcHandler(externalAuthenticationHandler, oidcProvider, secureStorage),
            _ => null
        };
    }
}
