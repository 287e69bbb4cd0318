namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class PushOtp : OtpSeedWithTimeout
{
    /// The password goes with the request in place of a code.
    public bool SendPassword { get; init; }
}
