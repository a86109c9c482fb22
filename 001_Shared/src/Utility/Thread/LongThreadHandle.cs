/*
 * Wraps a started thread so callers can block until it finishes; Wait joins it with no timeout and
 * logs trace lines before and after.
 */
using Shared.Debug;

namespace Shared.Utility.Thread;

public class LongThreadHandle
{
    private readonly System.Threading.Thread _thread;

    public LongThreadHandle(System.Threading.Thread thread)
    {
        _thread = thread;
    }

    /// <summary>
    /// Waits for completion of the proc thread
    /// </summary>
    public void Wait()
    {
        Log.Trace($"Waiting for thread #{_thread.ManagedThreadId} ...");
        _thread.Join();
        Log.Trace($"Waiting for thread #{_thread.ManagedThreadId} DONE...");
    }
}
