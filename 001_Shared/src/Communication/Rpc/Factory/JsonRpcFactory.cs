using Shared.Base.Stream.Interfaces;
using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory;

public static class JsonRpcFactory
{
    /// <summary>
    /// A JSON-RPC connection over a text message channel, one JSON message per text message;
    /// target, when given, serves the peer's requests. The caller starts listening.
    /// </summary>
    public static JsonRpc CreateJsonRpc(ITextMessageCommunication channel, string name, object target = null)
    {
        var rpc = new JsonRpc(new TextMessageHandler(channel))
        {
            TraceSource = new System.Diagnostics.TraceSource(name, System.Diagnostics.SourceLevels.Off)
        };
        if (target != null)
        {
            rpc.AddLocalRpcTarget(target);
        }

        return rpc;
    }
}
