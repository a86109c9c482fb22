namespace Shared.Service.Interfaces;

/// <summary>
/// A service the platform's service host starts and stops (Dispose).
/// </summary>
public interface ISystemService : IDisposable
{
    void StartService(bool blocking = false);
}
