/*
 * Pins RetryTimer's due-time rules and RetryTimerIncreasing's backoff, feeding explicit Time
 * values instead of reading the clock.
 */
using Shared.Base.Types;

namespace StratusWindowsClient.Tests;

public class RetryTimerTests
{
    [Fact]
    public void BehaviourDecidesWhenATryIsDue()
    {
        var timer = new RetryTimer(10, RetryTimer.Behavior.Inactive);
        // A timer that was never started counts as due at once.
        Assert.True(timer.HasTimedOut(new Time(0)));

        timer.RestartTimer(new Time(100));
        Assert.False(timer.HasTimedOut(new Time(109)));
        // Due exactly at start plus 10, so 110 and not 109.
        Assert.True(timer.HasTimedOut(new Time(110)));

        timer.Reset();
        // After Reset the timer is due again at once.
        Assert.True(timer.HasTimedOut(new Time(101)));

        timer.TimeoutBehavior = RetryTimer.Behavior.ForceNeverTimeout;
        Assert.False(timer.HasTimedOut(new Time(1000)));
    }

    [Fact]
    public void IncreasingTimerDoublesUpToItsMaximumUntilReset()
    {
        var timer = new RetryTimerIncreasing(1, 5, RetryTimer.Behavior.Inactive);
        var waits = new List<double>();
        for (var i = 0; i < 5; i++)
        {
            timer.RestartTimer(new Time(0));
            // Records the first second at which the timer is due after a restart at 0.
            waits.Add(Enumerable.Range(0, 10).First(second => timer.HasTimedOut(new Time(second))));
        }

        // The wait doubles from 1 to 2 to 4 and is then capped at the maximum of 5.
        Assert.Equal([1, 2, 4, 5, 5], waits);

        timer.Reset();
        timer.RestartTimer(new Time(0));
        // Reset brings the wait back to its starting value of 1.
        Assert.True(timer.HasTimedOut(new Time(1)));
    }
}
