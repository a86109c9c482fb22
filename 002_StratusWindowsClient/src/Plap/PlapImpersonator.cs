/*
 * Keeps the most recent named-pipe connection so callers can run code inside that connection's
 * Impersonate scope. A transceiver is registered with AddStreamListener. When it reports an open
 * stream, that connection becomes current and OnNewImpersonatorAvailable fires. When the
 * connection disconnects it is cleared. Impersonate needs a current connection and throws without
 * one, while ImpersonateOrRun falls back to calling the function directly.
 */
using System;
using Shared.Debug;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Stratus.WindowsClient.Plap;

public class PlapImpersonator
{
    private IPipeStreamTransceiver? _streamTransceiver;
    private PipeCommunication? _pipeCommunication;
    private readonly object _transceiverLock = new();

    public event Action? OnNewImpersonatorAvailable;

    public void AddStreamListener(IPipeStreamTransceiver pipeStreamTransceiver)
    {
        Log.Debug("Got new stream listener");

        // Swapping under the lock unsubscribes the previous transceiver first, so only the latest
        // one's open events reach this class.
        lock (_transceiverLock)
        {
            if (_streamTransceiver is not null)
                _streamTransceiver.OnPipeStreamOpen -= OnPipeStreamOpen;

            _streamTransceiver = pipeStreamTransceiver;
            pipeStreamTransceiver.OnPipeStreamOpen += OnPipeStreamOpen;
        }
    }
    
    private void OnPipeStreamOpen(PipeCommunication pipeCommunication)
    {
        Log.Debug("ImpersonateStreamOpen");

        _pipeCommunication = pipeCommunication;
        // Each open subscribes a fresh handler that captures this connection, so the disconnect
        // logic knows which pipe ended.
        _pipeCommunication.OnDisconnected += () => PipeCommunicationOnDisconnected(pipeCommunication);

        OnNewImpersonatorAvailable?.Invoke();
    }

    private void PipeCommunicationOnDisconnected(PipeCommunication pipeCommunication)
    {
        Log.Debug("Pipe stream disconnected");
        // Only the current pipe is cleared; an older pipe that disconnects later leaves the newer
        // one in place.
        Interlocked.CompareExchange(ref _pipeCommunication, null, pipeCommunication);
    }

    public T Impersonate<T>(Func<T> func)
    {
        // Read once, as the pipe may disconnect and clear the field on another thread.
        var pipeCommunication = _pipeCommunication;
        if (pipeCommunication is not null)
        {
            T? result = default;
            // The lambda writes into the captured local and the value is returned after
            // Impersonate comes back, so result stays default if the scope never invokes func.
            pipeCommunication.Impersonate(new ImpersonateScope(() => result = func.Invoke()));
            return result;
        }

        throw new InvalidOperationException("No pipe to impersonate over.");
    }

    public T ImpersonateOrRun<T>(Func<T> func)
    {
        // Read once, as the pipe may disconnect and clear the field on another thread.
        var pipeCommunication = _pipeCommunication;
        if (pipeCommunication is not null)
        {
            T? result = default;
            pipeCommunication.Impersonate(new ImpersonateScope(() => result = func.Invoke()));
            return result;
        }

        Log.Debug("No pipe communication exists for impersonation.");
        return func.Invoke();
    }
}
