namespace Shared.Client.Logic.Components.UserAction.Types;

/// How the user actions made from consumables are shown.
public class ConsumableProperties
{
    public bool ShowFullscreen { get; set; }
    public string? DisplayName { get; set; }
    public bool Dismissible { get; set; } = true;
}
