namespace Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

/// <summary>
/// One end of a named pipe, as PipeCommunication uses it.
/// </summary>
public interface IPipeStream : IDisposable
{
    void Write(byte[] data, int offset, int length);

    Task WriteAsync(byte[] data, int offset, int length);

    int Read(byte[] buffer, int offset, int length);

    Task<int> ReadAsync(byte[] buffer, int offset, int length);

    /// <summary>
    /// Runs the scope as the user on the other end of the pipe.
    /// </summary>
    void Impersonate(ImpersonateScope scope);
}
