namespace Shared.Communication.Rpc;

/// <summary>
/// A JSON-RPC peer answered a request with <see cref="RpcError"/>.
/// </summary>
public class RpcException(RpcError rpcError) : Exception(rpcError.Message)
{
    public RpcError RpcError { get; } = rpcError;
}
