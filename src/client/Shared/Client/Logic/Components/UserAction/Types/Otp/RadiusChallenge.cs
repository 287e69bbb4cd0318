/*
 * A one-time password prompt that also carries a RADIUS challenge State.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class RadiusChallenge : OtpSeed
{
    public string? State { get; init; }
}
