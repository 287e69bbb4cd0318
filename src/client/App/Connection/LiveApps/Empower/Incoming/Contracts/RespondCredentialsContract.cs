/*
 * Payload holding a password prompt's id and the password the user typed.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondCredentialsContract
{
    public string Id { get; set; } = "";
    public string Password { get; set; } = "";
}
