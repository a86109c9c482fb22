using Shared.Communication.Rpc.Factory;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Communication.Rpc;

/// <summary>
/// A JSON-RPC connection that a client opens anew on each Connect, with a target that serves the
/// peer's requests. Failures to reach the peer are IOExceptions; an error the peer answers comes as
/// a RemoteInvocationException (wrapped in an AggregateException by Request).
/// </summary>
public class VpnRpc(object rpcTarget, ITextCommunicationFactory communicationFactory)
{
    private JsonRpc _rpc;

    public event RpcDisconnectedDelegate OnDisconnected;

    public void Connect()
    {
        Close();
        try
        {
            var rpc = JsonRpcFactory.CreateJsonRpc(communicationFactory.Create(), nameof(VpnRpc), rpcTarget);
            rpc.Disconnected += (_, _) => OnDisconnected?.Invoke();
            rpc.StartListening();
            _rpc = rpc;
        }
        catch (TimeoutException e)
        {
            throw new IOException(e.Message, e);
        }
    }

    public void Close()
    {
        var rpc = _rpc;
        _rpc = null;
        rpc?.Dispose();
    }

    /// <summary>
    /// Sends the parameter object (or none) without waiting for an answer.
    /// </summary>
    public void Notification(string method, object param)
    {
        Rpc.NotifyWithParameterObjectAsync(method, param).Wait();
    }

    /// <summary>
    /// Calls the method with the parameter object (or none) and waits for its answer, at most the
    /// timeout (the default communication timeout when none is given).
    /// </summary>
    public void Request(string method, object parameters, int? timeoutMilliseconds = null)
    {
        using var timeout = timeoutMilliseconds.HasValue
                                ? new CancellationTokenSource(timeoutMilliseconds.Value)
                                : CommunicationHelper.GetTimeoutTokenSource();
        Rpc.InvokeWithParameterObjectAsync(method, parameters, timeout.Token).Wait();
    }

    /// <summary>
    /// Calls the method with positional parameters and gives its answer.
    /// </summary>
    public T Request<T>(string method, object[] parameters)
    {
        using var timeout = CommunicationHelper.GetTimeoutTokenSource();
        try
        {
            return Rpc.InvokeWithCancellationAsync<T>(method, parameters, timeout.Token).GetAwaiter().GetResult();
        }
        catch (ConnectionLostException e)
        {
            throw new IOException(e.Message, e);
        }
    }

    private JsonRpc Rpc => _rpc ?? throw new IOException("Not connected.");
}
