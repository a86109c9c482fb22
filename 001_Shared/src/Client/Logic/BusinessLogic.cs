using Shared.Base.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.Logic;

/// <summary>
/// The client's logic loop: it runs the setup and the sessions on one thread, a pass every tenth
/// of a second, from Start until Shutdown. With waitForReady the loop waits for the UI to say it
/// is ready first.
/// </summary>
public class BusinessLogic : IDisposable
{
    private const int ProcessIntervalMs = 100;
    private readonly SetupLogic _setupLogic;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private readonly StatusProvider _statusProvider;
    private readonly ManualResetEventSlim _ready = new();
    private readonly CancellationTokenSource _shutdown = new();
    private readonly ManualResetEventSlim _stopped = new(true);

    public BusinessLogic(SetupLogic setupLogic, SessionCollectionLogic sessionCollectionLogic, StatusProvider statusProvider, bool waitForReady)
    {
        _setupLogic = setupLogic;
        _sessionCollectionLogic = sessionCollectionLogic;
        _statusProvider = statusProvider;
        _statusProvider.OnReady += _ready.Set;
        if (!waitForReady)
        {
            _ready.Set();
        }
    }

    /// <summary>
    /// Runs the loop; returns after Shutdown, with the sessions closed.
    /// </summary>
    public void Start()
    {
        _stopped.Reset();
        Log.Info("Business logic started.");
        WaitHandle.WaitAny([_ready.WaitHandle, _shutdown.Token.WaitHandle]);
        while (!_shutdown.IsCancellationRequested)
        {
            var currentTime = Time.GetTimeInSecondsSinceStart();
            try
            {
                _setupLogic.Process(currentTime);
                _sessionCollectionLogic.Process(currentTime);
            }
            catch (Exception e)
            {
                Log.Error($"Business logic pass failed: {e}");
            }

            _shutdown.Token.WaitHandle.WaitOne(ProcessIntervalMs);
        }

        _sessionCollectionLogic.Dispose();
        Log.Info("Business logic stopped.");
        _stopped.Set();
    }

    /// <summary>
    /// Ends the loop; calling it again does nothing.
    /// </summary>
    public void Shutdown()
    {
        if (!_shutdown.IsCancellationRequested)
        {
            _shutdown.Cancel();
        }
    }

    /// <summary>
    /// Ends the loop and waits until it closed the sessions.
    /// </summary>
    public void Dispose()
    {
        Shutdown();
        _stopped.Wait();
        _statusProvider.OnReady -= _ready.Set;
    }
}
