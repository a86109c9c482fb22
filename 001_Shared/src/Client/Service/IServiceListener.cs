namespace Shared.Client.Service;

/// <summary>
/// Where the UI connects to the client logic; it asks for shutdown through OnShutdown.
/// </summary>
public interface IServiceListener : IDisposable
{
    event Action OnShutdown;

    void Start();
}
