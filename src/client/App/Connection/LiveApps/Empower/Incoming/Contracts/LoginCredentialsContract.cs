/*
 * The credentials sign-in call; a missing username or password defaults to an empty string, not
 * null.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCredentialsContract
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool RememberMe { get; set; }
    public bool UseStoredCredentials { get; set; }
}
