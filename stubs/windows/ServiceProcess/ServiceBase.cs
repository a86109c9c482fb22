// Stand-in for System.ServiceProcess.ServiceBase, which throws on a host without a service control
// manager: Run starts the service (OnStart), blocks until SIGINT or SIGTERM (the manager's stop),
// then stops it (OnStop). A service that handles session changes gets SIGUSR1 as a logon and SIGUSR2
// as a logoff of the session of the user the process runs as (its Unix session id), one after another.
using System.Runtime.InteropServices;

namespace System.ServiceProcess;

public class ServiceBase
{
    private const int SigUsr1 = 10;
    private const int SigUsr2 = 12;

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
        var sessionChanges = Task.CompletedTask;
        void SessionChange(PosixSignalContext context)
        {
            context.Cancel = true;
            var reason = context.Signal == (PosixSignal)SigUsr1 ? SessionChangeReason.SessionLogon : SessionChangeReason.SessionLogoff;
            var change = new SessionChangeDescription(reason, Diagnostics.Process.GetCurrentProcess().SessionId);
            lock (service)
            {
                sessionChanges = sessionChanges.ContinueWith(_ => service.OnSessionChange(change), TaskScheduler.Default);
            }
        }

        using var logon = service.CanHandleSessionChangeEvents ? PosixSignalRegistration.Create((PosixSignal)SigUsr1, SessionChange) : null;
        using var logoff = service.CanHandleSessionChangeEvents ? PosixSignalRegistration.Create((PosixSignal)SigUsr2, SessionChange) : null;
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

    protected virtual void OnSessionChange(SessionChangeDescription changeDescription)
    {
    }
}
