/*
 * A username and password pair; it counts as empty when either one is null or empty.
 */
namespace Shared.Client.Tokens;

public class Credentials
{
    public string? Username { get; set; }
    public string? Password { get; set; }

    public bool IsNullOrEmpty() => string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password);
}
