/*
 * Connects StreamJsonRpc to a text message channel: JsonRpc calls ReadCoreAsync and
 * WriteCoreAsync, which turn each channel message into a JsonRpcMessage and back through UTF-8
 * bytes, using the formatter given to the base class. Disposing the handler also disposes the
 * channel.
 */
using System.Buffers;
using System.Text;
using Microsoft.VisualStudio.Threading;
using Shared.Base.Stream.Interfaces;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Communication.Rpc.Factory;

/// <summary>
/// Carries JSON-RPC messages, formatted with System.Text.Json, as text messages of a channel: each
/// message is written followed by a newline, and each message read is one JSON document.
/// </summary>
internal class TextMessageHandler : MessageHandlerBase
{
    private readonly ITextMessageCommunication _channel;

    public TextMessageHandler(ITextMessageCommunication channel) : base(new SystemTextJsonFormatter())
    {
        _channel = channel;
    }

    public override bool CanRead => true;

    public override bool CanWrite => true;

    protected override async ValueTask<JsonRpcMessage> ReadCoreAsync(CancellationToken cancellationToken)
    {
        // The channel read takes no token, so WithCancellation only stops waiting on cancellation;
        // it does not stop the read.
        var message = await _channel.ReadMessageAsync().WithCancellation(cancellationToken);
        return Formatter.Deserialize(new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(message)));
    }

    protected override ValueTask WriteCoreAsync(JsonRpcMessage content, CancellationToken cancellationToken)
    {
        var buffer = new ArrayBufferWriter<byte>();
        Formatter.Serialize(buffer, content);
        // The formatter writes bytes, and the channel takes text, so the bytes are decoded back to
        // a string.
        return new ValueTask(_channel.SendMessageAsync(Encoding.UTF8.GetString(buffer.WrittenSpan) + "\n"));
    }

    /// <summary>
    /// Each message goes to the channel whole in WriteCoreAsync, so there is nothing left to flush.
    /// </summary>
    protected override ValueTask FlushAsync(CancellationToken cancellationToken) => default;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The handler owns the channel, so disposing the JsonRpc connection closes it too.
            _channel.Dispose();
        }

        base.Dispose(disposing);
    }
}
