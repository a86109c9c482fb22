/*
 * Builds the dependency graph for the headless Windows service and then runs it as a Windows
 * service. CreateConfiguration wires one keychain and the service secure storage into a settings
 * manager, takes the driver pipe client's connect timeout from those settings, and picks Always-On
 * or regular update logic from a registry value before handing everything to a LogicFactory. Start
 * works on the resulting WindowsLogicConfiguration, so CreateConfiguration has to run first, and
 * hosts a ServiceApp behind a named pipe server.
 */
using Microsoft.Win32;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Cryptography;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Application.Service;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SettingsManagement.Certificate;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Stratus.WindowsClient.SystemInformation.Script;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Shared.Client.Logic.Components.AutoUpdate;
using Stratus.WindowsClient.Updater;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.Application
{
    public class HeadlessApplication : BaseHeadlessApplication
    {
        public override WindowsLogicConfiguration CreateConfiguration()
        {
            // Both the PowerShell and the VBScript handler are handed to the DeviceScriptHandler
            // built below.
            var scriptExtensionHandlers = new List<ScriptExtensionHandler>
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension()
            };

            // The "EvsaTixService:" prefix is shared with the pre-logon service, so both read the
            // same keychain entries, unlike the proxy's "Evsatix:" prefix.
            var keychain = new Keychain("EvsaTixService:");
            // The same keychain instance backs both the secure storage and the settings manager,
            // so both work against one keychain.
            var serviceSecureStorage = new ServiceSecureStorage(new CertificateManager("Evsatix"), keychain);
            var configuratorManager = new ServiceSettingsManager(serviceSecureStorage, keychain);

            // The connect timeout for the driver pipe comes from stored settings, so
            // configuratorManager has to be built before this line.
            var pipeClientFactory = new PipeClientFactory("evsatixdriver", configuratorManager.TimeoutSettings.ConnectionTimeout);

            var appConfig = new AppConfiguration(configuratorManager, serviceSecureStorage)
            {
                ShortcutHandler = new DummyShortcutHandler(),
                SystemInformationProvider = new SystemInformationProvider(new RegistryFirstRetriever()),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(configuratorManager, scriptExtensionHandlers)
            };

            IVersionUpdateLogic updateLogic;

            // Any nonzero registry value switches on Always-On, and 0 selects the regular headless
            // path.
            var alwaysOnValue = RegistryManager.ReadRegValueInt(
                RegistryQueries.RegistryApplicationAlwaysOn, RegistryView.Default);
            var alwaysOnIsEnabled = alwaysOnValue != 0;

            if (alwaysOnIsEnabled)
            {
                Shared.Debug.Log.Info("Running in Always-On mode.");
                // Only the Always-On branch sets PlatformTools. Otherwise the value that
                // AppConfiguration starts with is kept, and Start later passes it to ServiceApp.
                appConfig.PlatformTools = new AlwaysOnHeadlessPlatformTools();
                updateLogic = new WindowsAlwaysOnVersionUpdateLogic();
            }
            else
            {
                updateLogic = new WindowsHeadlessVersionUpdateLogic();
            }

            // The Always-On flag is also passed to the factory, so the choice made above reaches
            // the logic as well as the update path.
            var logicFactory = new LogicFactory(appConfig, pipeClientFactory, updateLogic, ClientType.HeadlessUI, alwaysOnIsEnabled);

            return new WindowsLogicConfiguration
            {
                AppConfiguration = appConfig,
                LogicFactory = logicFactory,
                ConfiguratorManager = configuratorManager,
                SecureStorage = serviceSecureStorage
            };
        }

        [SupportedOSPlatform("windows")]
        public override int Start(WindowsLogicConfiguration windowsConfig)
        {
            // Only the admin access rule is granted on the service pipe.
            var accessList = new List<System.IO.Pipes.PipeAccessRule>
                { PipeServerFactory.AdminAccessRule };

            var headlessService = new Shared.Client.App.ServiceApp(
                windowsConfig.LogicFactory.StatusProvider,
                new PipeServerFactory("evsatix.headless.service", accessList, "evsatix.headless.service"),
                windowsConfig.ConfiguratorManager,
                windowsConfig.AppConfiguration.PlatformTools,
                windowsConfig.LogicFactory);

            // The service is handed to the Windows service host, and the method then returns 0 as
            // its exit code.
            WindowsService.Start(headlessService);
            return 0;
        }
    }
}
