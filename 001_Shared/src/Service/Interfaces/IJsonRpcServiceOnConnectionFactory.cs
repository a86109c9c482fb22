namespace Shared.Service.Interfaces;

/// <summary>
/// Creates the JSON-RPC target that serves one connection to a service.
/// </summary>
public interface IJsonRpcServiceOnConnectionFactory
{
    object CreateService();
}
