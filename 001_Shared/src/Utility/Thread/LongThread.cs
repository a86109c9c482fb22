/*
 * Starts a named thread running func and returns a handle for joining it. A shared counter numbers
 * each start in trace logs. It is incremented under a lock, so concurrent calls get distinct
 * numbers, and it counts starts without ever being decremented.
 */
using Shared.Debug;

namespace Shared.Utility.Thread;

public static class LongThread
{
    private static int _threadCount = 0;
    private static readonly object ThreadCountLocker = new object();

    public static LongThreadHandle Run(ThreadStart func, string name)
    {
        int count;
        lock (ThreadCountLocker)
        {
            count = ++_threadCount;
        }

        if (Log.IsTraceEnabled)
        {
            Log.Trace($"Starting thread {name} (count #{count})");
        }

        var thread = new System.Threading.Thread(func) { Name = name };
        thread.Start();

        if (Log.IsTraceEnabled)
        {
            Log.Trace($"Started thread {name} (count #{count}, Id:{thread.ManagedThreadId})");
        }
        return new LongThreadHandle(thread);
    }
}
