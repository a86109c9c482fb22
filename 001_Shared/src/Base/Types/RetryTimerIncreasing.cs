namespace Shared.Base.Types;

/// <summary>
/// A retry timer whose timeout doubles with each restart, from the minimum up to the maximum;
/// Reset brings it back to the minimum.
/// </summary>
public class RetryTimerIncreasing : RetryTimer
{
    private readonly TimePassed _minimum;
    private readonly TimePassed _maximum;
    private TimePassed _next;

    public RetryTimerIncreasing(TimePassed minimum, TimePassed maximum, Behavior behavior) : base(minimum, behavior)
    {
        _minimum = minimum;
        _maximum = maximum;
        _next = minimum;
    }

    public override void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
    {
        Timeout = _next;
        _next = Math.Min(_next.Seconds * 2, _maximum.Seconds);
        base.RestartTimer(currentTime, behavior);
    }

    public override void Reset()
    {
        _next = _minimum;
        base.Reset();
    }
}
