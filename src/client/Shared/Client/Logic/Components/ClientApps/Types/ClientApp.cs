/*
 * Describes one app shortcut from a site. Its strings default to empty, and IsBlocked only returns
 * the Blocked flag.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types;

/// An app shortcut a site offers.
public class ClientApp
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string SiteName { get; set; } = "";
    public ClientAppData Data { get; set; } = new();
    public bool Blocked { get; set; }
    public List<ClientAppRemedy> Remedies { get; set; } = new();

    public bool IsBlocked() => Blocked;
}
