/*
 * A username-and-password sign-in form; once the UI fills these fields, SubmitInput raises
 * OnUserInput.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// Username and password.
public class AuthenticationLoginAction : LoginAction
{
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool RememberMe { get; set; }
    public bool UseStoredCredentials { get; set; }
}
