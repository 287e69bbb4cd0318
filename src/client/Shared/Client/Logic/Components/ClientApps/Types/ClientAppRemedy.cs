namespace Shared.Client.Logic.Components.ClientApps.Types;

/// What the user has to do before an app shortcut opens.
public class ClientAppRemedy
{
    /// DisplayMessage, OtpAuthentication, PasswordAuthentication or Reason.
    public string Type { get; set; } = "";
    /// Remedies of one group are offered together; one answer is enough.
    public string? GroupId { get; set; }
    public bool Active { get; set; } = true;
    public ClientAppRemedyParams Params { get; set; } = new();
}
