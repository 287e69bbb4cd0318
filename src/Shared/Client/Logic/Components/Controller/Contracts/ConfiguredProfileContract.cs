namespace Shared.Client.Logic.Components.Controller.Contracts;

/// A profile an administrator configures: its name and its link.
public class ConfiguredProfileContract
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}
