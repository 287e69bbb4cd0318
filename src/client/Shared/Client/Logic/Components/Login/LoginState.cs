namespace Shared.Client.Logic.Components.Login;

public enum LoginState
{
    /// Start (again) with the profile's identity provider.
    Login,
    /// The user answered; the handler has work to do.
    NeedsProcessing,
    /// The sign-in was given up; the profile has to be chosen again.
    Setup,
    /// Signed in.
    LoggingIn,
    /// The device has to be registered with a one-time password.
    OnBoardingOtp
}
