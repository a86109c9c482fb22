/*
 * Creates each sign-in attempt of one session. Every LoginLogic it makes shares the session's
 * action centre, profile, Controller API, token and certificate providers.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.FIDO2;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates the login logic of one session, signing in through the session's Controller API.
/// </summary>
public class LoginLogicFactory(
    IActionCenter actionCenter,
    AppSettings appSettings,
    ISecureStorage secureStorage,
    ProviderHandlerFactory providerHandlerFactory,
    Profile profile,
    ControllerApi controllerApi,
    ICertificateProvider certificateProvider,
    ITokenProvider tokenProvider,
    Fido2Handler fido2Handler)
{
    /// <summary>
    /// Each call wraps the session's Controller API in a new ControllerLoginApi, so tokens and
    /// certificates obtained here land in the session-wide providers.
    /// </summary>
    public LoginLogic Create(LoginData loginData, bool shouldAutoLogin, bool isSso)
    {
        var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, secureStorage, tokenProvider, false);
        return new LoginLogic(actionCenter, appSettings, controllerLoginApi, secureStorage, providerHandlerFactory, profile, loginData,
                              shouldAutoLogin, isSso, fido2Handler);
    }
}
