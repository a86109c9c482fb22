/*
 * Configures and runs the Plap service. The constructor reads the service executable path from the
 * registry. CreateConfiguration reads the UI executable path, builds secure storage and a settings
 * manager over the "EvsaTixService:" keychain, and creates a LogicFactory with a
 * NullVersionUpdateLogic. Start reuses those stored paths, the settings manager and one
 * PlapImpersonator instance to build the login context handling and the pipe-facing PlapService,
 * so it must follow CreateConfiguration.
 */
using Shared.Client.App.Configuration;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Cryptography;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Application.Service;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Stratus.WindowsClient.SystemInformation.Script;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Plap;
using Stratus.WindowsClient.Plap.Configuration;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.Plap.Login;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using System.Collections.Generic;
using System.IO.Pipes;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Stratus.WindowsClient.SettingsManagement.Certificate;
using Stratus.WindowsClient.Resources;
using Microsoft.Win32;
using System.Threading;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.Application
{
    public class PlapApplication : BaseHeadlessApplication
    {
        /// <summary>
        /// This field is set by CreateConfiguration rather than by the constructor, and Start reads
        /// it.
        /// </summary>
        private string _uiPath;
        private readonly string _servicePath;
        /// <summary>
        /// One impersonator is shared by the system information provider, the device claims handler
        /// and the UI listener factory.
        /// </summary>
        private readonly PlapImpersonator _plapImpersonator = new PlapImpersonator();
        /// <summary>
        /// Assigned in CreateConfiguration. Start passes it to UserLoginContextHandler, so it is
        /// null until the configuration has been built.
        /// </summary>
        private ServiceSettingsManager _settingsManager;

        public PlapApplication()
        {
            _servicePath = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationServiceExecutable, RegistryView.Default);
        }

        public override WindowsLogicConfiguration CreateConfiguration()
        {
            _uiPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationUiExecutable, RegistryView.Default);
            // A missing or empty UI path is fatal: the method pauses for five seconds and then
            // throws, so no configuration is returned.
            if (string.IsNullOrEmpty(_uiPath))
            {
                Thread.Sleep(5000);
                throw new System.ApplicationException("Could not locate UI install path");
            }

            var scriptExtensionHandlers = new List<ScriptExtensionHandler>()
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension(),
            };

            // This uses the same keychain prefix as the headless service.
            var keychain = new Keychain("EvsaTixService:");
            var secureStorage = new PlapSecureStorage(new CertificateManager("Evsatix"), keychain);
            _settingsManager = new ServiceSettingsManager(secureStorage, keychain);

            var pipeClientFactory = new PipeClientFactory("evsatixdriver", _settingsManager.TimeoutSettings.ConnectionTimeout);

            var appConfig = new AppConfiguration(_settingsManager, secureStorage)
            {
                ShortcutHandler = new PlapShortcutLauncher(_servicePath),
                SystemInformationProvider = new SystemInformationProvider(new RegistryFirstRetriever(), _plapImpersonator),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(_settingsManager, scriptExtensionHandlers),
                CreateDeviceClaimsHandler = (setup, config, _) => new PlapDeviceClaimsHandler(setup, config, _plapImpersonator),
            };

            // Update checks go to a NullVersionUpdateLogic, and the factory receives false for its
            // Always-On flag.
            IVersionUpdateLogic appVersionUpdateLogic = new NullVersionUpdateLogic();

            var logicFactory = new LogicFactory(appConfig, pipeClientFactory, appVersionUpdateLogic, ClientType.PlapService, false);

            return new WindowsLogicConfiguration
            {
                AppConfiguration = appConfig,
                LogicFactory = logicFactory,
                ConfiguratorManager = _settingsManager,
                SecureStorage = secureStorage
            };
        }

        public override int Start(WindowsLogicConfiguration windowsConfig)
        {
            StatusProvider statusProvider = windowsConfig.LogicFactory.StatusProvider;
            // The listener factory receives the UI pipe name as a template with a "{0}"
            // placeholder rather than as a fixed name.
            var listenerFactory = new PlapPipeServiceListenerFactory(
                false,
                windowsConfig.LogicFactory.EmpowerLiveAppFactory,
                _plapImpersonator,
                "evsatix.plap.ui.{0}");

            // Depends on _uiPath and _servicePath, so CreateConfiguration must have run first.
            var plapLoginContextFactory = new UserLoginContextFactory(listenerFactory, _uiPath, _servicePath);
            var userLoginContextHandler = new UserLoginContextHandler(statusProvider, plapLoginContextFactory, _settingsManager);

            var accessList = new List<PipeAccessRule>
                { PipeServerFactory.AdminAccessRule };

            var plapService = new PlapService(statusProvider, windowsConfig.ConfiguratorManager,
                new PipeServerFactory("evsatix.plap.service", accessList, "evsatix.plap.service"),
                windowsConfig.LogicFactory, userLoginContextHandler);

            // PlapWindowsService gets both the service and the login context handler, which is
            // also passed into PlapService. The exit code is 0 once the host call returns.
            WindowsService.Start(new PlapWindowsService(plapService, userLoginContextHandler));
            return 0;
        }
    }
}
