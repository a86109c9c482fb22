using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

/// <summary>
/// Text messages over a byte transport: text is sent as UTF-8 as it comes (a message ends with
/// '\n'), and the bytes read are split at '\n' into messages, without the '\n'.
/// </summary>
public class TextLineStreamToMessageCommunication : ITextMessageCommunication
{
    private const byte LineEnd = (byte)'\n';
    private readonly ICommunication _octets;
    private readonly List<byte> _pending = new();

    public TextLineStreamToMessageCommunication(ICommunication octets)
    {
        _octets = octets;
    }

    public string ReadMessage()
    {
        string message;
        while (!TryTakeLine(out message))
        {
            _pending.AddRange(_octets.Read());
        }

        return message;
    }

    public async Task<string> ReadMessageAsync()
    {
        string message;
        while (!TryTakeLine(out message))
        {
            _pending.AddRange(await _octets.ReadAsync());
        }

        return message;
    }

    public void SendMessage(string message)
    {
        _octets.Send(Encoding.UTF8.GetBytes(message));
    }

    public Task SendMessageAsync(string message)
    {
        return _octets.SendAsync(Encoding.UTF8.GetBytes(message));
    }

    public void Dispose()
    {
        _octets.Dispose();
    }

    private bool TryTakeLine(out string message)
    {
        var end = _pending.IndexOf(LineEnd);
        if (end < 0)
        {
            message = null;
            return false;
        }

        message = Encoding.UTF8.GetString(_pending.GetRange(0, end).ToArray()).TrimEnd('\r');
        _pending.RemoveRange(0, end + 1);
        return true;
    }
}
