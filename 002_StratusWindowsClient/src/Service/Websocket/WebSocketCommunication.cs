/*
 * Carries text messages over a websocket, one websocket text message per message. Reads put a
 * message back together from as many frames as it takes and turn a close frame into IOException.
 * Sends pass through a one-slot semaphore, so concurrent senders go out one at a time. Trailing
 * newlines are trimmed both ways, so callers that frame messages as lines can use it unchanged.
 * The blocking methods wait on the async ones.
 */
using System.Net.WebSockets;
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Stratus.WindowsClient.Service.Websocket;

/// <summary>
/// Text messages over a websocket, one message per websocket text message.
/// </summary>
public class WebSocketCommunication(WebSocket webSocket) : ITextMessageCommunication
{
    /// <summary>
    /// Allows one send at a time, since a websocket accepts only one outstanding send.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public string ReadMessage() => ReadMessageAsync().GetAwaiter().GetResult();

    public async Task<string> ReadMessageAsync()
    {
        var message = new MemoryStream();
        var buffer = new byte[16384];
        WebSocketReceiveResult result;
        // A message can arrive in several parts; example: a 40000-byte message read with this
        // 16384-byte buffer takes three receives (16384, 16384, 7232).
        do
        {
            result = await webSocket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close from the peer surfaces as an IOException, so a reader sees a lost
                // connection.
                throw new IOException("Connection lost.");
            }

            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);

        // Trailing newlines are removed, so a message sent with a line terminator reads back
        // without it.
        return Encoding.UTF8.GetString(message.ToArray()).TrimEnd('\n');
    }

    public void SendMessage(string message) => SendMessageAsync(message).GetAwaiter().GetResult();

    /// <summary>
    /// A websocket sends one message at a time.
    /// </summary>
    public async Task SendMessageAsync(string message)
    {
        await _sendLock.WaitAsync();
        try
        {
            // Each message is sent whole as a single text message, marked as its end.
            await webSocket.SendAsync(Encoding.UTF8.GetBytes(message.TrimEnd('\n')), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public void Dispose() => webSocket.Dispose();
}
