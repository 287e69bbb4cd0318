namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class AppsContract
{
    /// The site's apps by id.
    public Dictionary<string, AppContract> Apps { get; set; } = new();
}
