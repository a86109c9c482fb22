using System.Diagnostics;

namespace Shared.Base.Types;

/// <summary>
/// A point in time, in seconds on a monotonic clock that starts with the process.
/// </summary>
public readonly struct Time
{
    private static readonly Stopwatch SinceStart = Stopwatch.StartNew();

    public Time(double seconds)
    {
        Seconds = seconds;
    }

    public double Seconds { get; }

    public static Time GetTimeInSecondsSinceStart() => new(SinceStart.Elapsed.TotalSeconds);

    public static Time operator +(Time time, TimePassed passed) => new(time.Seconds + passed.Seconds);

    public static bool operator >=(Time left, Time right) => left.Seconds >= right.Seconds;

    public static bool operator <=(Time left, Time right) => left.Seconds <= right.Seconds;

    public override string ToString() => $"{Seconds:0.###}s";
}
