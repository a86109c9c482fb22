namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A byte transport (socket, TLS or pipe); a lost connection surfaces as an IOException.
/// </summary>
public interface ICommunication : IDisposable
{
    void Connect(string ipAddress = null);

    void Send(byte[] data);

    Task SendAsync(byte[] data);

    /// <summary>
    /// Returns the next chunk of bytes, as many as one read delivers.
    /// </summary>
    byte[] Read(int extraTimeout = 0);

    Task<byte[]> ReadAsync();
}
