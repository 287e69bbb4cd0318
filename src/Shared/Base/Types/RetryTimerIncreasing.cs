namespace Shared.Base.Types;

/// A retry timer whose timeout doubles at each restart, up to a maximum; Reset starts it over.
public class RetryTimerIncreasing : RetryTimer
{
    private readonly TimePassed _maxTimeout;
    private bool _restarted;

    public RetryTimerIncreasing(TimePassed timeout, TimePassed maxTimeout, Behavior timeoutBehavior) : base(timeout, timeoutBehavior)
    {
        _maxTimeout = maxTimeout;
    }

    public override void RestartTimer(Time dateTime, Behavior timeoutBehavior = Behavior.Normal)
    {
        if (_restarted)
        {
            CurrentTimeout = new TimePassed(Math.Min(CurrentTimeout.Seconds * 2, _maxTimeout.Seconds));
        }

        _restarted = true;
        base.RestartTimer(dateTime, timeoutBehavior);
    }

    public override void Reset()
    {
        base.Reset();
        _restarted = false;
    }
}
