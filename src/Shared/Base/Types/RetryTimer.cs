namespace Shared.Base.Types;

public class RetryTimer
{
    public enum Behavior
    {
        /// Times out once the timeout has passed since the last restart.
        Normal,
        /// Times out at every check.
        Inactive,
        /// Never times out.
        ForceNeverTimeout
    }

    protected readonly TimePassed Timeout;
    protected TimePassed CurrentTimeout;
    private Time _start;
    private Time _bufferedUntil;

    public RetryTimer(TimePassed? timeout, Behavior behavior)
    {
        Timeout = timeout ?? new TimePassed(0);
        CurrentTimeout = Timeout;
        TimeoutBehavior = behavior;
    }

    public RetryTimer(int timeoutSeconds, Behavior behavior) : this((TimePassed)timeoutSeconds, behavior)
    {
    }

    public Behavior TimeoutBehavior { get; set; }

    public bool HasTimedOut(Time currentTime)
    {
        if (currentTime < _bufferedUntil)
        {
            return false;
        }

        return TimeoutBehavior switch
        {
            Behavior.Inactive => true,
            Behavior.ForceNeverTimeout => false,
            _ => currentTime >= _start + CurrentTimeout
        };
    }

    public virtual void RestartTimer(Time dateTime, Behavior timeoutBehavior = Behavior.Normal)
    {
        _start = dateTime;
        TimeoutBehavior = timeoutBehavior;
    }

    /// The next check times out, and the timeout starts over from its initial value.
    public virtual void Reset()
    {
        TimeoutBehavior = Behavior.Inactive;
        CurrentTimeout = Timeout;
    }

    /// Holds the next time-out back for the given seconds from now.
    public void AddTimeoutBuffer(int seconds)
    {
        _bufferedUntil = Time.GetTimeInSecondsSinceStart() + (TimePassed)seconds;
    }
}
