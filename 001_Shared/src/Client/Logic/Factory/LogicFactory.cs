/*
 * Wires up the whole client from one AppConfiguration. It builds the profile setup, a session
 * collection shared by setup, status and session logic, the StatusProvider through which the UI or
 * service reads and drives the client, and the factory that creates each session. Construction
 * order matters: StatusProvider exists before the session factory that needs it, and it receives
 * SessionCollectionLogic only afterwards. CreateBusinessLogic then ties setup, sessions and status
 * into one loop.
 */
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Builds the client logic of a platform's configuration: the setup and its profiles, the
/// sessions, the status provider the UI or the service talks to, and the business logic loop.
/// </summary>
public class LogicFactory
{
    /// <summary>
    /// This is shared by every BusinessLogic that CreateBusinessLogic returns.
    /// </summary>
    private readonly SetupLogic _setupLogic;
    /// <summary>
    /// Like the setup logic, one instance serves every BusinessLogic this factory creates.
    /// </summary>
    private readonly SessionCollectionLogic _sessionCollectionLogic;

    /// <summary>
    /// A client whose VPN driver is reached over the driver's pipe (the Windows services).
    /// </summary>
    public LogicFactory(AppConfiguration appConfiguration, ITextCommunicationFactory vpnDriverPipe, IVersionUpdateLogic versionUpdateLogic,
                        ClientType clientType, bool alwaysOn)
        : this(appConfiguration, () => new PipeVpnDriver(vpnDriverPipe), versionUpdateLogic, clientType)
    {
    }

    /// <summary>
    /// Both public entry points end here. They differ only in how the driver delegate is made and
    /// which ClientType is passed.
    /// </summary>
    private LogicFactory(AppConfiguration appConfiguration, Func<IVpnDriver> createVpnDriver, IVersionUpdateLogic versionUpdateLogic, ClientType clientType)
    {
        var settingsManager = appConfiguration.SettingsManager;
        var secureStorage = appConfiguration.SecureStorage;
        // This single collection is shared by Setup, StatusProvider and SessionCollectionLogic, so
        // a session added through one is seen by all.
        var sessionCollection = new SessionCollection();
        var setup = new Setup(secureStorage, settingsManager, sessionCollection);
        // The settings values are read once here, so later changes on the settings manager are not
        // reflected in these AppSettings fields.
        var appSettings = new AppSettings(setup) {
            ClientType = clientType, AutoStart = settingsManager.AutoStart, AutoSaml = settingsManager.AutoSaml,
            KeepCredentials = settingsManager.KeepCredentials, PinCaching = settingsManager.PinCaching, NoIntroMessage = settingsManager.NoIntroMessage
        };
        var logPackageHandler = new LogPackageHandler(appConfiguration.SystemInformationProvider.GetLogPaths());
        // The delegate runs each time SetupLogic calls it, giving every setup step a fresh login
        // API.
        _setupLogic = new SetupLogic(setup, settingsManager, () => CreateControllerLoginApi(appConfiguration, setup, clientType));
        StatusProvider = new StatusProvider(_setupLogic, logPackageHandler, settingsManager, secureStorage, appConfiguration.SystemInformationProvider,
                                            appSettings, sessionCollection);
        // The session factory receives StatusProvider, so StatusProvider must be built first. It
        // cannot get SessionCollectionLogic in its constructor for that reason.
        var sessionLogicFactory = new SessionLogicFactory(appConfiguration, versionUpdateLogic, StatusProvider, clientType, createVpnDriver, logPackageHandler);
        _sessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, sessionCollection, new ClientIdleLogic(appConfiguration.PlatformTools));
        // This closes the loop between status and sessions. Before this line, StatusProvider has
        // no SessionCollectionLogic.
        StatusProvider.SessionCollectionLogic = _sessionCollectionLogic;
        EmpowerLiveAppFactory = new EmpowerLiveAppFactory(StatusProvider, appConfiguration.ShortcutHandler);
        OsInformation = appConfiguration.SystemInformationProvider.OsInformation;
    }

    /// <summary>
    /// The user-level client, whose VPN driver the caller creates (the proxy).
    /// </summary>
    public static LogicFactory Proxy(AppConfiguration appConfiguration, Func<IVpnDriver> createDriver, IVersionUpdateLogic versionUpdateLogic)
    {
        // The proxy is built with ClientType.Service and takes its driver delegate from the caller
        // instead of a pipe.
        return new LogicFactory(appConfiguration, createDriver, versionUpdateLogic, ClientType.Service);
    }

    public StatusProvider StatusProvider { get; }

    public EmpowerLiveAppFactory EmpowerLiveAppFactory { get; }

    public Os OsInformation { get; }

    /// <summary>
    /// Every call returns a new BusinessLogic over the same setup, sessions and status provider.
    /// </summary>
    public BusinessLogic CreateBusinessLogic(bool waitForReady) => new(_setupLogic, _sessionCollectionLogic, StatusProvider, waitForReady);

    /// <summary>
    /// A Controller login API of its own, for setting up a profile.
    /// </summary>
    private static ControllerLoginApi CreateControllerLoginApi(AppConfiguration appConfiguration, Setup setup, ClientType clientType)
    {
        // Its token and certificate providers are separate from those of any session, so tokens
        // from profile setup do not mix with a signed-in session's tokens.
        var tokenProvider = new TokenProvider();
        var certificateProvider = new CertificateProvider(appConfiguration.SecureStorage, tokenProvider);
        var controllerApi = new ControllerApi(appConfiguration.SecureStorage, appConfiguration.SystemInformationProvider, certificateProvider,
                                              tokenProvider, setup, appConfiguration.CreateDeviceClaimsHandler(setup, appConfiguration, clientType),
                                              new OverrideSrcIpProvider(), appConfiguration.SettingsManager.TimeoutSettings.ConnectionTimeout);
        return new ControllerLoginApi(controllerApi, certificateProvider, appConfiguration.SecureStorage, tokenProvider, false);
    }
}
