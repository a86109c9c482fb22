namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Gets a SAML response through the browser; SAML has no renewal without the user.
/// </summary>
public class SamlHandler : ProviderHandler
{
    private readonly SamlProvider _provider;

    public SamlHandler(ExternalAuthenticationHandler externalAuthenticationHandler, SamlProvider provider)
        : base(externalAuthenticationHandler, response => provider.Token = response, null)
    {
        _provider = provider;
    }

    public override bool RenewToken(Action onCompleted, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing)
    {
        NavigateToSignIn(_provider.RedirectUrl, liveAppInstance, onCompleted);
        return false;
    }

    /// <summary>
    /// Opens the browser again, for a sign-in that the user did not finish; the answer still
    /// completes the renewal that was started.
    /// </summary>
    public void Retry(SamlProvider provider, Guid? liveAppInstance)
    {
        NavigateToSignIn(provider.RedirectUrl, liveAppInstance, null);
    }
}
