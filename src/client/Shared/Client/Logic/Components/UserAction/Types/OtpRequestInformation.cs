namespace Shared.Client.Logic.Components.UserAction.Types;

/// A one-time password the user answers a remedy with.
public class OtpRequestInformation(RemedyProperties remedyProperties)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public string? Otp { get; set; }
    /// The RADIUS challenge state, when the provider is RADIUS.
    public string? State { get; set; }
    /// The password is sent in place of the one-time password.
    public bool SendPassword { get; set; }
    public bool Push { get; set; }
    public bool FIDO2 { get; set; }

    public override string ToString() => $"{RemedyProperties}, Push: {Push}, FIDO2: {FIDO2}, SendPassword: {SendPassword}";
}
