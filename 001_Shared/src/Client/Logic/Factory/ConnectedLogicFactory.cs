/*
 * Builds the logic of one signed-in session, and every object it creates shares the session's
 * Controller API, token and certificate providers, device claims and action centre.
 * CreateVpnDriverLogic makes the driver and keeps it in a field, and CreateSitesLogic later reuses
 * that same driver as the gateways' text channel. CreateVpnDriverLogic must therefore run before
 * CreateSitesLogic.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates what a session runs once signed in, sharing the session's Controller API, tokens,
/// certificates and device claims; the VPN driver of the session also carries the gateways'
/// control channels.
/// </summary>
public class ConnectedLogicFactory(
    bool isService,
    ControllerApi controllerApi,
    ITokenProvider tokenProvider,
    ICertificateProvider certificateProvider,
    ISystemInformationProvider systemInformationProvider,
    Func<IVpnDriver> createVpnDriver,
    DeviceClaimsHandler deviceClaimsHandler,
    ActionCenter actionCenter,
    ISecureStorage secureStorage,
    ProviderHandlerFactory providerHandlerFactory,
    LogPackageHandler logPackageHandler,
    int updateDeviceClaimsFrequencySeconds,
    Fido2Handler fido2Handler)
{
    /// <summary>
    /// This is null until CreateVpnDriverLogic runs. Each later call replaces it, and
    /// CreateSitesLogic reads whichever driver was stored last.
    /// </summary>
    private IVpnDriver _vpnDriver;

    /// <summary>
    /// Site status is tracked against the session-wide token and certificate providers that the
    /// other factory methods also use.
    /// </summary>
    public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData) => new(tokenProvider, certificateProvider);

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider) =>
        new DeviceNetworkLogic(tokenProvider, siteStatusProvider, systemInformationProvider);

    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
    {
        // Every call makes a new driver through the supplied delegate.
        _vpnDriver = createVpnDriver();
        return new VpnDriverLogic(_vpnDriver, new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive), siteStatusProvider, certificateProvider);
    }

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData) =>
        new(actionCenter, controllerApi, providerHandlerFactory, loginData.IdentityProvider, secureStorage, fido2Handler);

    public SitesLogic CreateSitesLogic(ITokenProvider sessionTokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
                                       SiteStatusProvider siteStatusProvider)
    {
        // The driver doubles as the gateways' message transport, so it must also implement
        // ITextMessageCommunicationFactory. Otherwise the cast throws InvalidCastException. If no
        // driver was created yet, the null passes through the cast unchanged.
        var gatewayLogicFactory = new GatewayLogicFactory((ITextMessageCommunicationFactory)_vpnDriver, sessionTokenProvider, deviceClaimsHandler,
                                                          siteStatusProvider, userActionLifeCycleLogic, logPackageHandler);
        // The gateway factory and SitesLogic share one SiteStatusProvider, so the sites and their
        // gateways report into the same status.
        return new SitesLogic(gatewayLogicFactory, siteStatusProvider);
    }

    public ClientAppLogic CreateClientAppLogic(ITokenProvider sessionTokenProvider, SitesLogic sitesLogic, UserActionLifeCycleLogic userActionLifeCycleLogic) =>
        new(sessionTokenProvider, sitesLogic, actionCenter.AppShortcutStore);

    /// <summary>
    /// isService and the device-claims update period come from the session factory. They are passed
    /// through unchanged alongside the session's providers.
    /// </summary>
    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider) =>
        new(isService, loginData.ControllerUrl, loginData.IdentityProvider, controllerApi, userActionLifeCycleLogic, tokenProvider,
            certificateProvider, siteStatusProvider, updateDeviceClaimsFrequencySeconds);
}
