/*
 * Creates one session per profile. Every call builds a fresh action centre, token and certificate
 * providers, device-claims handler and Controller API, then gives these same instances to the
 * session, its login factory and its connected factory so they all act on one state. The source-IP
 * override and the identity-provider handler factory are shared by every session this factory
 * creates.
 */
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Debug;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates the session of a profile, with the objects only that session uses: its action centre,
/// tokens, certificates, device claims and Controller API.
/// </summary>
public class SessionLogicFactory(
    AppConfiguration appConfiguration,
    IVersionUpdateLogic versionUpdateLogic,
    StatusProvider statusProvider,
    ClientType clientType,
    Func<IVpnDriver> createVpnDriver,
    LogPackageHandler logPackageHandler)
{
    /// <summary>
    /// This is the update period, in seconds, handed to ConnectedLogicFactory for the Controller
    /// logic. 300 seconds is five minutes.
    /// </summary>
    private const int UpdateDeviceClaimsFrequencySeconds = 300;
    /// <summary>
    /// One instance serves every session's Controller API, so an override set through it applies
    /// across sessions.
    /// </summary>
    private readonly OverrideSrcIpProvider _overrideSrcIpProvider = new();
    /// <summary>
    /// This is built once when the factory is constructed and shared by each session's login and
    /// connected logic.
    /// </summary>
    private readonly ProviderHandlerFactory _providerHandlerFactory = new(appConfiguration.ExternalAuthenticationHandler, appConfiguration.SecureStorage);

    /// <summary>
    /// Nothing is cached between calls, so two calls for the same profile give two independent
    /// sessions with separate tokens and certificates.
    /// </summary>
    public ISessionLogic Create(Profile profile, bool shouldAutoLogin)
    {
        var actionCenter = new ActionCenter();
        var tokenProvider = new TokenProvider();
        var certificateProvider = new CertificateProvider(appConfiguration.SecureStorage, tokenProvider);
        // The setup comes from the shared AppSettings, so every session sees the same profile
        // setup.
        var setup = statusProvider.AppSettings.Setup;
        var deviceClaimsHandler = appConfiguration.CreateDeviceClaimsHandler(setup, appConfiguration, clientType);
        var controllerApi = new ControllerApi(appConfiguration.SecureStorage, appConfiguration.SystemInformationProvider, certificateProvider,
                                              tokenProvider, setup, deviceClaimsHandler, _overrideSrcIpProvider,
                                              appConfiguration.SettingsManager.TimeoutSettings.ConnectionTimeout);
        var loginLogicFactory = new LoginLogicFactory(actionCenter, statusProvider.AppSettings, appConfiguration.SecureStorage,
                                                      _providerHandlerFactory, profile, controllerApi, certificateProvider, tokenProvider,
                                                      appConfiguration.Fido2Handler);
        // The same controllerApi, tokenProvider and certificateProvider go to the login factory
        // above, so what login obtains is what the connected logic uses.
        var connectedLogicFactory = new ConnectedLogicFactory(appConfiguration.SettingsManager.IsService, controllerApi, tokenProvider,
                                                              certificateProvider, appConfiguration.SystemInformationProvider, createVpnDriver,
                                                              deviceClaimsHandler, actionCenter, appConfiguration.SecureStorage, _providerHandlerFactory, logPackageHandler,
                                                              UpdateDeviceClaimsFrequencySeconds, appConfiguration.Fido2Handler);
        // The session is given both factories, together with the same token, certificate and
        // Controller API instances.
        return new SessionLogic(actionCenter, profile, tokenProvider, deviceClaimsHandler, loginLogicFactory, connectedLogicFactory,
                                appConfiguration, versionUpdateLogic, statusProvider, new SessionDetailsHandler(), certificateProvider,
                                shouldAutoLogin, clientType, controllerApi);
    }
}
