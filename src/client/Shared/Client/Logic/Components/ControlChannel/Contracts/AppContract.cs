using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// An app shortcut as a gateway sends it.
public class AppContract
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Icon { get; set; }
    public bool Blocked { get; set; }
    public List<ClientAppRemedy> Remedies { get; set; } = new();
}
