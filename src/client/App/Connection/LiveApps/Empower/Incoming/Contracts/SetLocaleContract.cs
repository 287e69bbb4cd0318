/*
 * Payload carrying the locale name to use, an empty string by default.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetLocaleContract
{
    public string Locale { get; set; } = "";
}
