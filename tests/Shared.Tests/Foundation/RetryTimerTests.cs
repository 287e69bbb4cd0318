/*
 * Drives RetryTimer and RetryTimerIncreasing with a hand-made clock, where At turns seconds into a
 * Time, so every timeout is checked at an exact instant.
 */
using Shared.Base.Types;
using Xunit;

namespace Shared.Tests.Foundation;

public class RetryTimerTests
{
    private static Time At(double seconds) => new(seconds);

    [Fact]
    public void IncreasingTimeoutDoublesUpToItsMaximumAndResetStartsOver()
    {
        var timer = new RetryTimerIncreasing(timeout: (TimePassed)1d, maxTimeout: (TimePassed)4d, timeoutBehavior: RetryTimer.Behavior.Inactive);
        var now = 0d;
        var waits = new List<double>();
        for (var i = 0; i < 5; i++)
        {
            timer.RestartTimer(dateTime: At(now), timeoutBehavior: RetryTimer.Behavior.Normal);
            var start = now;
            while (!timer.HasTimedOut(At(now))) now += 0.5;
            waits.Add(now - start);
        }

        Assert.Equal(new[] { 1d, 2d, 4d, 4d, 4d }, waits);

        // After Reset the timer reports a timeout at once, and the next restart waits the initial
        // 1 second again.
        timer.Reset();
        Assert.True(timer.HasTimedOut(At(now)));
        timer.RestartTimer(At(now));
        Assert.False(timer.HasTimedOut(At(now + 0.5)));
        Assert.True(timer.HasTimedOut(At(now + 1)));
    }

    [Fact]
    public void InactiveTimesOutAtEveryCheckAndForceNeverTimeoutNever()
    {
        var timer = new RetryTimer(30, RetryTimer.Behavior.Inactive);
        // An Inactive timer reports a timeout at every check until it is restarted; after the
        // restart, a 30-second timer has not timed out at 29, and ForceNeverTimeout keeps it from
        // timing out even at 10,000.
        Assert.True(timer.HasTimedOut(At(0)));
        Assert.True(timer.HasTimedOut(At(0)));

        timer.RestartTimer(At(0));
        Assert.False(timer.HasTimedOut(At(29)));

        timer.TimeoutBehavior = RetryTimer.Behavior.ForceNeverTimeout;
        Assert.False(timer.HasTimedOut(At(10_000)));
    }
}
