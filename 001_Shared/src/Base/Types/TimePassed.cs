namespace Shared.Base.Types;

/// <summary>
/// A span of time in seconds.
/// </summary>
public readonly struct TimePassed
{
    public TimePassed(double seconds)
    {
        Seconds = seconds;
    }

    public double Seconds { get; }

    public static implicit operator TimePassed(double seconds) => new(seconds);
}
