/*
 * Hosts the client as a system service: it builds a UI handler from the status provider,
 * configuration manager and platform tools, wraps it with a configuration parser in a headless
 * connection factory, and gives that factory to a service listener. StartService starts the
 * listener before the logic thread and can block until that thread ends.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Client.App
{
    public class ServiceApp : ApplicationContext, ISystemService
    {
        private readonly ServiceListener _serviceListener;
        private readonly ServiceUiHandler _serviceUiHandler;

        /// <summary>
        /// The base call passes false as waitForReady to the logic factory, where App keeps the
        /// default of true.
        /// </summary>
        public ServiceApp(
            StatusProvider statusProvider,
            IServiceServerCommunicationFactory communicationServerFactory,
            IConfiguratorManager configurationManager,
            IPlatformTools platformTools,
            LogicFactory logicFactory,
            string workingDirectory = null
        ) : base(logicFactory, false)
        {
            _serviceUiHandler = new ServiceUiHandler(statusProvider, configurationManager, platformTools);

            var headlessConnectionFactory = new HeadlessConnectionFactory(
                new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup),
                _serviceUiHandler);
            _serviceListener = new ServiceListener(communicationServerFactory, headlessConnectionFactory, workingDirectory);
        }

        public override void Dispose()
        {
            // Order: the listener, then the UI handler, then stop and join the logic thread, so no
            // requests arrive for logic that is gone.
            _serviceListener.Dispose();
            _serviceUiHandler.Dispose();

            ShutdownBusinessLogic();
            WaitForBusinessLogicThread();

            // The base Dispose calls Shutdown on the logic a second time and then disposes it.
            base.Dispose();
        }

        public void StartService(bool blocking = false)
        {
            _serviceListener.Start();
            StartBusinessLogic();

            // Without blocking, the call returns at once, and the logic thread is joined only in
            // Dispose.
            if (blocking)
            {
                WaitForBusinessLogicThread();
            }
        }
    }
}
