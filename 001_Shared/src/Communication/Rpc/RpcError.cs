namespace Shared.Communication.Rpc;

/// <summary>
/// The error a JSON-RPC peer answered a request with.
/// </summary>
public class RpcError
{
    public int Code { get; set; }

    public string Message { get; set; }

    public override string ToString() => $"{Code}: {Message}";
}
