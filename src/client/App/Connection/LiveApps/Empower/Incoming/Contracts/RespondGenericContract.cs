/*
 * Payload holding only the id of the user action being answered.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondGenericContract
{
    public string Id { get; set; } = "";
}
