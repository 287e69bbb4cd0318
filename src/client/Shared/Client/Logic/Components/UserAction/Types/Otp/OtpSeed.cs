using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// A plain one-time password from the user's authenticator.
public class OtpSeed : IOtpSeed
{
    public string? Message { get; init; }
}
