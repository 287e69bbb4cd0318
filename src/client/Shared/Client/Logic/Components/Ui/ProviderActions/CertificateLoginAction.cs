namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// Sign-in with a client certificate chosen by the user, opened with its PIN.
public class CertificateLoginAction : LoginAction
{
    /// The names of the certificates to choose from.
    public List<string> Certificates { get; set; } = new();
    public string? Thumbprint { get; set; }
    public string? Pin { get; set; }
    public bool PinRequired { get; set; }
    public bool CancelPin { get; set; }
    public bool Refresh { get; set; }
}
