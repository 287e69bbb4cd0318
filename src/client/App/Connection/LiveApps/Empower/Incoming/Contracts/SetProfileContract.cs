/*
 * Payload carrying the name of the profile to select, empty by default.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetProfileContract
{
    public string Profile { get; set; } = "";
}
