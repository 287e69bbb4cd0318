namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class AuthenticationErrorContract : RestErrorContract
{
    /// "Login" when the sign-in itself failed, "Otp" when the one-time password did.
    public string? FailureType { get; set; }
}
