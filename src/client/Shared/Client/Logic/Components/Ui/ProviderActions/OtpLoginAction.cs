namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// The one-time password that registers this device at sign-in: a code, a push confirmation or a security key.
public class OtpLoginAction : LoginAction
{
    public string? Message { get; set; }
    public string? Pin { get; set; }
    public bool Push { get; set; }
    public bool Fido2 { get; set; }
}
