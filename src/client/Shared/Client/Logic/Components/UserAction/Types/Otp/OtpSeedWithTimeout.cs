namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// A one-time password confirmed on another device, which the Controller waits for up to Timeout seconds.
public class OtpSeedWithTimeout : OtpSeed
{
    public int Timeout { get; init; }
}
