namespace Shared.Base.Types;

/// <summary>
/// Tells when the next try of a repeated action is due. Inactive: due at once; Normal: due when the
/// timeout has passed since the last restart; ForceNeverTimeout: never due.
/// </summary>
public class RetryTimer
{
    public enum Behavior
    {
        Normal,
        Inactive,
        ForceNeverTimeout
    }

    private Time _dueAt;

    public RetryTimer(TimePassed timeout, Behavior behavior)
    {
        Timeout = timeout;
        TimeoutBehavior = behavior;
    }

    public Behavior TimeoutBehavior { get; set; }

    protected TimePassed Timeout { get; set; }

    public bool HasTimedOut(Time currentTime)
    {
        return TimeoutBehavior switch
        {
            Behavior.Inactive => true,
            Behavior.ForceNeverTimeout => false,
            _ => currentTime >= _dueAt
        };
    }

    /// <summary>
    /// Starts waiting for the timeout from the given time.
    /// </summary>
    public virtual void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
    {
        TimeoutBehavior = behavior;
        _dueAt = currentTime + Timeout;
    }

    /// <summary>
    /// Makes the next try due at once.
    /// </summary>
    public virtual void Reset()
    {
        _dueAt = default;
    }

    /// <summary>
    /// Makes the next try due the given seconds from now.
    /// </summary>
    public void AddTimeoutBuffer(int seconds)
    {
        if (TimeoutBehavior == Behavior.Inactive)
        {
            TimeoutBehavior = Behavior.Normal;
        }

        _dueAt = Time.GetTimeInSecondsSinceStart() + seconds;
    }
}
