namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// The warning that the user's password expires, dismissed by the user.
public class PasswordWarningAction(string expires) : UserAction(null, null)
{
    public string Expires { get; } = expires;
}
