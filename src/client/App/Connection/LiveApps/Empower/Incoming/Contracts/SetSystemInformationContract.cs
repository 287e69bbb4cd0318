/*
 * The UI's report on its environment; when fields are absent, the strings default to empty and
 * Browser to an empty object.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetSystemInformationContract
{
    public string Locale { get; set; } = "";
    public string Os { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public BrowserInformation Browser { get; set; } = new();
    public string Host { get; set; } = "";
}
