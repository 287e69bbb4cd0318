namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// Sign-in at an external identity provider in the user's browser.
public class ExternalLoginAction : LoginAction
{
    public string? Provider { get; set; }
    public string? Username { get; set; }
    public bool LoginInProgress { get; set; }
    public bool SwitchUser { get; set; }
    /// The UI that asked for the sign-in, which gets the sign-in link.
    public Guid? LiveAppInstance { get; set; }
}
