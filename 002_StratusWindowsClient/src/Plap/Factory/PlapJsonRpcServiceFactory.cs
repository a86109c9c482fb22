/*
 * Creates a new PlapJsonRpcService for each connection. The login handler, configure parser and
 * session consumer are created or received once in the constructor and shared by every service it
 * makes.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Service.Configurator;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Plap.RpcService;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;

namespace Stratus.WindowsClient.Plap.Factory;

public class PlapJsonRpcServiceFactory : IJsonRpcServiceOnConnectionFactory
{
    private readonly IPlapSessionConsumer _plapSessionConsumer;
    private readonly PlapLoginHandler _plapLoginHandler;
    private readonly ConfigureParser _configureParser;

    public PlapJsonRpcServiceFactory(StatusProvider statusProvider, IConfiguratorManager configurationManager, IPlapSessionConsumer plapSessionConsumer)
    {
        _plapSessionConsumer = plapSessionConsumer;
        // The setup is read from the status provider's settings once, at construction, not per
        // connection.
        _configureParser = new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup);
        _plapLoginHandler = new PlapLoginHandler(statusProvider, configurationManager);
    }

    public object CreateService()
    {
        return new PlapJsonRpcService(_plapLoginHandler, _configureParser, _plapSessionConsumer);
    }
}
