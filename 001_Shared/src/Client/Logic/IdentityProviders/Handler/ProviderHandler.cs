using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Http.Server;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Gets a new sign-in token of an identity provider whose sign-in needs the user in the browser.
/// The HTTP server that waits for the answer lives from the browser start of a renewal until its
/// answer, or until CleanUp.
/// </summary>
public abstract class ProviderHandler
{
    private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
    private readonly Action<string> _takeSamlResponse;
    private readonly Action<string, string> _takeOidcTokens;
    private HttpServer _httpServer;
    private Action _onCompleted;

    /// <summary>
    /// The handler takes the answer of one kind: a SAML response or OpenID Connect tokens.
    /// </summary>
    protected ProviderHandler(ExternalAuthenticationHandler externalAuthenticationHandler, Action<string> takeSamlResponse,
        Action<string, string> takeOidcTokens)
    {
        _externalAuthenticationHandler = externalAuthenticationHandler;
        _takeSamlResponse = takeSamlResponse;
        _takeOidcTokens = takeOidcTokens;
    }

    /// <summary>
    /// Returns true when the token was renewed without the user. Otherwise the browser sign-in was
    /// started and onCompleted runs (on the HTTP server's thread) once the answer is in the
    /// provider; throws ErrorMessageException when the browser sign-in cannot start.
    /// </summary>
    public abstract bool RenewToken(Action onCompleted, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing);

    /// <summary>
    /// Stops waiting for the answer.
    /// </summary>
    public void CleanUp()
    {
        _onCompleted = null;
        _httpServer?.Dispose();
        _httpServer = null;
    }

    /// <summary>
    /// Opens the browser at the sign-in address and tells it where to send the answer (see
    /// ExternalProviderService); a new renewal (with onCompleted) waits on a new server, while a
    /// retry (without it) reuses the one that waits and completes the renewal already started.
    /// </summary>
    protected void NavigateToSignIn(string signInUrl, Guid? liveAppInstance, Action onCompleted, bool forceLogin = false)
    {
        if (string.IsNullOrEmpty(signInUrl))
        {
            Log.Warn("The identity provider has no sign-in address.");
            throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        }

        bool saml = _takeSamlResponse != null;
        if (onCompleted != null)
        {
            CleanUp();
            _onCompleted = onCompleted;
        }

        _httpServer ??= _externalAuthenticationHandler.StartHttpServer(new ExternalProviderService(
            saml ? response => Completed(() => _takeSamlResponse(response)) : null,
            saml ? null : (idToken, refreshToken) => Completed(() => _takeOidcTokens(idToken, refreshToken))));

        string callback = $"http://127.0.0.1:{_httpServer.Port}{(saml ? ExternalProviderService.SamlPath : ExternalProviderService.OidcPath)}";
        string url = signInUrl + (signInUrl.Contains('?') ? "&" : "?") +
                     $"{ExternalProviderService.CallbackParameter}={Uri.EscapeDataString(callback)}" + (forceLogin ? "&prompt=login" : "");
        Log.Info($"Opening the browser for the sign-in at '{signInUrl}'.");
        _externalAuthenticationHandler.OpenBrowserAndNavigate(url, saml, false, liveAppInstance);
    }

    private void Completed(Action takeAnswer)
    {
        Log.Info("The identity provider's answer came in.");
        takeAnswer();
        var onCompleted = _onCompleted;
        CleanUp();
        onCompleted?.Invoke();
    }
}
