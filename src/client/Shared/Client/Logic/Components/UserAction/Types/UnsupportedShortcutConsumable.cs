using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// An app shortcut that could not be opened on this device.
public class UnsupportedShortcutConsumable(string source) : IConsumable
{
    public string Source { get; } = source;
}
