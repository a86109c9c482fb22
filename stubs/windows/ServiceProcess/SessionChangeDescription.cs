// Stand-in for System.ServiceProcess.SessionChangeDescription and SessionChangeReason (the session
// changes the service control manager delivers), made by the ServiceBase stand-in.
namespace System.ServiceProcess;

public enum SessionChangeReason
{
    SessionLogon = 5,
    SessionLogoff = 6
}

public readonly struct SessionChangeDescription(SessionChangeReason reason, int sessionId)
{
    public SessionChangeReason Reason { get; } = reason;

    public int SessionId { get; } = sessionId;
}
