/*
 * Wraps a seconds count read from one shared stopwatch, and adds spans and comparisons so timers
 * can compare deadlines.
 */
using System.Diagnostics;

namespace Shared.Base.Types;

/// A monotonic point in time, in seconds since the process started.
public readonly record struct Time(double Seconds)
{
    /// <summary>
    /// Static and started once, so every Time shares one origin and values from different calls
    /// compare directly.
    /// </summary>
    private static readonly Stopwatch SinceStart = Stopwatch.StartNew();

    /// <summary>
    /// For example, 2.5 seconds after the stopwatch starts this returns Time(2.5).
    /// </summary>
    public static Time GetTimeInSecondsSinceStart() => new(SinceStart.Elapsed.TotalSeconds);

    public static Time operator +(Time time, TimePassed passed) => new(time.Seconds + passed.Seconds);

    public static bool operator >=(Time left, Time right) => left.Seconds >= right.Seconds;

    public static bool operator <=(Time left, Time right) => left.Seconds <= right.Seconds;

    public static bool operator >(Time left, Time right) => left.Seconds > right.Seconds;

    public static bool operator <(Time left, Time right) => left.Seconds < right.Seconds;
}
