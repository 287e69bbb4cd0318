namespace Shared.Base.Types;

/// A span of time in seconds.
public readonly record struct TimePassed(double Seconds)
{
    public static explicit operator TimePassed(double seconds) => new(seconds);
}
