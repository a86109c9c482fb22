using Shared.Client.Logic.Factory;
using Shared.Client.Service;

namespace Stratus.WindowsClient.Service.Websocket;

/// <summary>
/// Creates listeners that serve the UI over a websocket on a local port.
/// </summary>
public class LocalServiceListenerFactory(int port, bool quitOnConnectionLost, EmpowerLiveAppFactory empowerLiveAppFactory) : IServiceListenerFactory
{
    public IServiceListener CreateServiceListener() => new LocalServiceListener(port, quitOnConnectionLost, empowerLiveAppFactory);
}
