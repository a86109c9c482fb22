/*
 * Runs the per-user proxy client. The expected order is SetupLog, then CreateConfiguration, then
 * Start. SetupLog creates the SettingsManager and configures logging. CreateConfiguration hands
 * that settings manager to AppConfiguration and the DeviceScriptHandler and builds a proxy
 * LogicFactory. Start enforces a single running instance with a named mutex and then serves a UI
 * over either a local websocket listener or a named pipe until the app exits. Migrate upgrades the
 * stored user settings and then clears the UpgradeRequired flag.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Implementations;
using Shared.FIDO2;
using Shared.Proxy;
using Stratus.WindowsClient.Resources;
using Shared.Client.Logic.Factory;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Application.Logging.Settings.Logging;
using Stratus.WindowsClient.Application.Utility;
using Stratus.WindowsClient.External;
using Stratus.WindowsClient.Migration;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Proxy;
using Stratus.WindowsClient.Service;
using Stratus.WindowsClient.Service.Websocket;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SettingsManagement.Certificate;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Stratus.WindowsClient.SystemInformation.Script;
using Shared.Utility;
using Shared.Debug;
using Shared.Debug.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Cryptography;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Service;
using Stratus.WindowsClient.WindowsUtils.Pipe;

namespace Stratus.WindowsClient.Application
{
    public class ProxyApplication : IWindowsApplication
    {
        /// <summary>
        /// Command-line options that choose file or console logging, the UI pipe suffix and
        /// websocket mode.
        /// </summary>
        private readonly ProxyOptions _proxyOptions;
        /// <summary>
        /// Null until SetupLog runs. CreateConfiguration reads it, so calling that method first
        /// would pass null into the configuration.
        /// </summary>
        private SettingsManager _settingsManager;

        public ProxyApplication(ProxyOptions proxyOptions)
        {
            _proxyOptions = proxyOptions;
        }

        public bool CheckUpdateAvailable(IVersionUpdateLogic updateLogic)
        {
            // An update is started only when one is pending. The result of StartUpdating is
            // returned, and its out value is discarded.
            if (updateLogic.HasPendingVersionUpdate())
            {
                return updateLogic.StartUpdating(out _);
            }
            return false;
        }

        public WindowsLogicConfiguration CreateConfiguration()
        {
            // The "Evsatix:" keychain prefix keeps the user proxy's secrets apart from the
            // service's "EvsaTixService:" entries.
            var secureStorage = new SecureStorage(new CertificateManager("Evsatix"), new Keychain("Evsatix:"));

            var deviceIdRetriever = new RegistryFirstRetriever();
            IVersionUpdateLogic versionUpdateLogic = new NullVersionUpdateLogic();

            var scriptExtensionHandlers = new List<ScriptExtensionHandler>()
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension(),
            };

            var appConfig = new AppConfiguration(_settingsManager, secureStorage)
            {
                ShortcutHandler = new AlwaysAcceptShortcutHandler(),
                SystemInformationProvider = new SystemInformationProvider(deviceIdRetriever),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(_settingsManager, scriptExtensionHandlers),
                PlatformTools = new UserPlatformTools(),
                Fido2Handler = new Fido2Handler(new Fido2OverUsbCommunication()),
                ExternalAuthenticationHandler = new WindowsExternalAuthenticationHandler(false)
            };

            // The VPN driver is supplied as a factory delegate, so a ProxyVpnDriver with its
            // WindowsProxyAutoConfig is created only when the factory invokes it.
            var logicFactory = LogicFactory.Proxy(appConfig, () => new ProxyVpnDriver(new WindowsProxyAutoConfig()), versionUpdateLogic);

            // Unlike the service variants, this configuration also carries the device ID
            // retriever, which CheckRequirements uses, and it sets no ConfiguratorManager.
            return new WindowsLogicConfiguration
            {
                DeviceIdRetriever = deviceIdRetriever,
                VersionUpdateLogic = versionUpdateLogic,
                AppConfiguration = appConfig,
                LogicFactory = logicFactory,
                SecureStorage = secureStorage
            };
        }

        public bool UpgradeRequired()
        {
            return Torlavio.Stratus.WindowsClient.Properties.Application.Default.UpgradeRequired;
        }

        public void Migrate()
        {
            MigrationShared.RunMigration(MigrateType.Application);

            // A ConfigurationErrorsException from Upgrade is logged, the file named in the
            // exception is deleted, and the upgrade is skipped.
            try
            {
                Torlavio.Stratus.WindowsClient.Properties.Application.Default.Upgrade();
            }
            catch (ConfigurationErrorsException e)
            {
                Log.Warn($"Failed to upgrade user configuration because: {e.Message}. Skipping upgrade.");

                Filesystem.RemoveFileIfExists(e.Filename);
            }

            // The flag is cleared and saved whether or not the upgrade succeeded, so the migration
            // is not retried on the next start.
            Torlavio.Stratus.WindowsClient.Properties.Application.Default.UpgradeRequired = false;
            Torlavio.Stratus.WindowsClient.Properties.Application.Default.Save();
        }

        public void SetupLog(LogLevel parsedLogLevel)
        {
            _settingsManager = new SettingsManager();

            // Of the stored and parsed levels, the one with the smaller enum value is applied. A
            // level read from the registry then replaces both.
            if ((int)_settingsManager.LogLevel < (int)parsedLogLevel)
            {
                // Check if we already have a log level of a higher level. This might happen when a user is logged in and the service is started.
                Log.Level = _settingsManager.LogLevel;
            }
            else
            {
                // Set log level for client
                Log.Level = parsedLogLevel;
            }

            if (LogUtil.ReadLogLevelRegistry(out LogLevel regLogLevel))
            {
                Log.Level = regLogLevel;
            }

            // Either logger may stay null: NoLogToFile suppresses the file log, LogToConsole adds
            // console output, and both go into one CompositeLogger.
            FileLog fileLog = null;
            ConsoleLog consoleLog = null;
            if (!_proxyOptions.NoLogToFile)
            {
                fileLog = new FileLog(ProgramPaths.GetLogsPath(), LogSettingNames.DefaultLogName);
            }
            if (_proxyOptions.LogToConsole)
            {
                consoleLog = new ConsoleLog(true);
            }

            Log.Logger = new CompositeLogger(fileLog, consoleLog);
        }

        public int CheckRequirements(WindowsLogicConfiguration configuration)
        {
            return WindowsApplication.CheckRegularApplicationRequirements(configuration.DeviceIdRetriever);
        }

        public int Start(WindowsLogicConfiguration windowsConfig)
        {
            // The mutex is requested as initially owned. If a mutex with this name already exists,
            // createdNew is false and the method throws. Because of the using declaration, the
            // mutex is disposed only when Start returns after RunLogic has finished, so it guards
            // the whole run.
            using var mutex = new Mutex(true, "Evsatix", out bool createdNew);
            if (!createdNew)
            {
                Log.Info("Another instance is already running. Quitting.");
                throw new ApplicationException();
            }

            string consoleOutput = $"ApplicationVersion: {windowsConfig.AppConfiguration.SystemInformationProvider.GetClientVersion()}";

            Log.Debug(consoleOutput);

            // The per-user roaming configuration is opened only to log its file path when debug
            // logging is enabled.
            if (Log.IsDebugEnabled)
            {
                try
                {
                    var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoaming);
                    Log.Debug($"ConfigurationFile '{config.FilePath}'");
                }
                catch (ConfigurationException)
                {
                    // It's not a serious error - we're just checking if the file exists
                }
            }

            RunLogic(_proxyOptions.UiPipeArgs, windowsConfig, _proxyOptions.Websocket);
            return 0;
        }

        /// <summary>
        /// Websocket mode listens through LocalServiceListenerFactory on port 29000; otherwise a
        /// named pipe listener is used. The exception handler is registered before the App is
        /// built, and the App is disposed once RunUntilExit returns.
        /// </summary>
        static void RunLogic(string pipeArgs, WindowsLogicConfiguration config, bool useWebsocket)
        {
            string UiPipeName = GetUiPipeName(pipeArgs);

            IServiceListenerFactory serviceListenerFactory;

            if (useWebsocket)
            {
                serviceListenerFactory = new LocalServiceListenerFactory(29000, true, config.LogicFactory.EmpowerLiveAppFactory);
            }
            else
            {
                serviceListenerFactory = new PipeServiceListenerFactory(UiPipeName, true, config.LogicFactory.EmpowerLiveAppFactory);
            }

            Shared.Client.App.App.RegisterAppExceptionHandler();
            using var app = new Shared.Client.App.App(config.LogicFactory, serviceListenerFactory);
            app.RunUntilExit();
        }

        private static string GetUiPipeName(string pipeArgs)
        {
            // With no pipe argument, the name becomes "evsatix.ui.global"; "abc" gives
            // "evsatix.ui.abc".
            if (string.IsNullOrEmpty(pipeArgs))
            {
                return string.Format("evsatix.ui.{0}", "global");
            }

            return string.Format("evsatix.ui.{0}", pipeArgs);
        }
    }
}
