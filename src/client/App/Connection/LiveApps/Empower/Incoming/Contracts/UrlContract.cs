/*
 * Payload holding a URL and an AutoLogin flag, which default to empty and false.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class UrlContract
{
    public string Url { get; set; } = "";
    public bool AutoLogin { get; set; }
}
