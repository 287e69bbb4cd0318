namespace Shared.Client.Logic.Exceptions;

/// The Controller asks for a one-time password to register this device.
public class OnBoardingOtpException() : Exception("A one-time password is required to register this device.")
{
    public string? OtpMessage { get; init; }
    public string? Username { get; init; }
}
