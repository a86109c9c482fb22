using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Factory;
using Shared.Debug;

namespace Shared.Client.App.Connection;

/// <summary>
/// Serves the UI connections of a listener, each as a live app of its own. The first connection
/// while no main one is open is the main connection (none is with limited RPC); losing it shuts
/// the client down when quitOnConnectionLost. A shutdown the client asks for reaches onShutdown.
/// </summary>
public class LiveAppHandler
{
    private readonly object _lock = new();
    private readonly List<EmpowerLiveApp> _liveApps = new();
    private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;
    private readonly bool _quitOnConnectionLost;
    private readonly Action _onShutdown;
    private readonly bool _useLimitedRpc;
    private bool _disposed;

    public LiveAppHandler(EmpowerLiveAppFactory empowerLiveAppFactory, bool quitOnConnectionLost, Action onShutdown, bool useLimitedRpc)
    {
        _empowerLiveAppFactory = empowerLiveAppFactory;
        _quitOnConnectionLost = quitOnConnectionLost;
        _onShutdown = onShutdown;
        _useLimitedRpc = useLimitedRpc;
        _empowerLiveAppFactory.StatusProvider.OnShutdown += HandleShutdown;
    }

    /// <summary>
    /// Null once the handler is disposed: the connection is refused.
    /// </summary>
    public EmpowerLiveApp CreateLiveApp(ITextMessageCommunication channel)
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return null;
            }

            var isMainConnection = !_useLimitedRpc && !_liveApps.Any(liveApp => liveApp.IsMainConnection);
            Log.Info($"UI connected{(isMainConnection ? " as the main connection" : "")}.");
            var liveApp = _empowerLiveAppFactory.CreateLiveApp(channel, isMainConnection);
            liveApp.OnClosed += HandleClosed;
            _liveApps.Add(liveApp);
            liveApp.Start();
            return liveApp;
        }
    }

    public void Dispose(bool killConnections)
    {
        List<EmpowerLiveApp> liveApps;
        lock (_lock)
        {
            _disposed = true;
            liveApps = _liveApps.ToList();
        }

        _empowerLiveAppFactory.StatusProvider.OnShutdown -= HandleShutdown;
        if (killConnections)
        {
            liveApps.ForEach(liveApp => liveApp.Dispose());
        }
    }

    private void HandleShutdown() => _onShutdown();

    private void HandleClosed(EmpowerLiveApp liveApp)
    {
        bool shutdown;
        lock (_lock)
        {
            _liveApps.Remove(liveApp);
            shutdown = liveApp.IsMainConnection && _quitOnConnectionLost && !_disposed;
        }

        if (shutdown)
        {
            Log.Info("The main UI connection is lost; shutting down.");
            _onShutdown();
        }
    }
}
