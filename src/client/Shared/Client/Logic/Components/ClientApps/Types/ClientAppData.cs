/*
 * Address and optional icon of an app shortcut, taken from its contract.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types;

public class ClientAppData
{
    public string Uri { get; set; } = "";
    public string? Icon { get; set; }
}
