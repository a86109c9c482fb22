namespace Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

/// <summary>
/// Tells when a client connects to a pipe.
/// </summary>
public interface IPipeStreamTransceiver
{
    event PipeStreamOpenDelegate OnPipeStreamOpen;
}
