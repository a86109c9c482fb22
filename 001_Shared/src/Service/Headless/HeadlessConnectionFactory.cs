using Shared.Service.Configurator;
using Shared.Service.Interfaces;

namespace Shared.Service.Headless;

/// <summary>
/// Serves each configurator connection to the headless service.
/// </summary>
public class HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler) : IJsonRpcServiceOnConnectionFactory
{
    public object CreateService() => new ConfiguratorJsonRpcService(configureParser, serviceUiHandler);
}
