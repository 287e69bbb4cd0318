/*
 * The UI's cancelled-app call; a null Id is sent on as an empty string.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class AppCancelledContract
{
    public string? Id { get; set; }
}
