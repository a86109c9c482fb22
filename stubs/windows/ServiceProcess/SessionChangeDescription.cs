// Stand-in for System.ServiceProcess.SessionChangeDescription and SessionChangeReason (the session
// changes the service control manager delivers), made by the ServiceBase stand-in.
namespace System.ServiceProcess;

public enum SessionChangeReason
{
    ConsoleConnect = 1,
    ConsoleDisconnect = 2,
    RemoteConnect = 3,
    RemoteDisconnect = 4,
    SessionLogon = 5,
    SessionLogoff = 6,
    SessionLock = 7,
    SessionUnlock = 8,
    SessionRemoteControl = 9
}

public readonly struct SessionChangeDescription(SessionChangeReason reason, int sessionId)
{
    public SessionChangeReason Reason { get; } = reason;

    public int SessionId { get; } = sessionId;
}
