namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A transport of whole text messages.
/// </summary>
public interface ITextMessageCommunication : IDisposable
{
    string ReadMessage();

    Task<string> ReadMessageAsync();

    void SendMessage(string message);

    Task SendMessageAsync(string message);
}
