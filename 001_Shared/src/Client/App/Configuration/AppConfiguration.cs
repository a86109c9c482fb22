using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.App.Configuration;

/// <summary>
/// What the platform gives the client logic: its settings and secure storage, and the parts that
/// differ between platforms.
/// </summary>
public class AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage)
{
    public ISettingsManager SettingsManager { get; } = settingsManager;

    public ISecureStorage SecureStorage { get; } = secureStorage;

    public IShortcutHandler ShortcutHandler { get; init; } = new DummyShortcutHandler();

    public ISystemInformationProvider SystemInformationProvider { get; init; } = new NullSystemInformationProvider();

    public IOnDemandClaimProvider DemandClaimProvider { get; init; } = new DefaultOnDemandClaimProvider();

    public IDeviceScriptHandler DeviceScriptHandler { get; init; } = new NullDeviceScriptHandler();

    public IPlatformTools PlatformTools { get; set; } = new NullPlatformTools();

    public Fido2Handler Fido2Handler { get; init; }

    public ExternalAuthenticationHandler ExternalAuthenticationHandler { get; init; }

    /// <summary>
    /// Creates the device-claims handler of a session; the platform may give its own.
    /// </summary>
    public Func<Setup, AppConfiguration, ClientType, DeviceClaimsHandler> CreateDeviceClaimsHandler { get; init; } =
        (setup, configuration, clientType) => new DeviceClaimsHandler(setup, configuration, clientType);
}
