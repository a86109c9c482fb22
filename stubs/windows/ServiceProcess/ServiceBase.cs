// Stand-in for System.ServiceProcess.ServiceBase, which throws on a host without a service control
// manager: Run starts the service (OnStart), blocks until SIGINT or SIGTERM (the manager's stop),
// then stops it (OnStop).
using System.Runtime.InteropServices;

namespace System.ServiceProcess;

public class ServiceBase
{
    public bool CanHandleSessionChangeEvents { get; set; }

    public static void Run(ServiceBase service)
    {
        using var stop = new ManualResetEventSlim();
        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            stop.Set();
        }

        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        service.OnStart([]);
        stop.Wait();
        service.OnStop();
    }

    protected virtual void OnStart(string[] args)
    {
    }

    protected virtual void OnStop()
    {
    }
}
