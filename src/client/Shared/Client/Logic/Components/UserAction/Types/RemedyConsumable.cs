using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// A remedy a gateway or an app shortcut asks of the user; remedies with one group id are alternatives.
public abstract class RemedyConsumable(string message, string actionIdentifier, string? groupId) : IConsumable
{
    public string Message { get; } = message;
    public string ActionIdentifier { get; } = actionIdentifier;
    public string? GroupId { get; } = groupId;

    public override string ToString() => $"{GetType().Name} '{ActionIdentifier}' (group '{GroupId}'): {Message}";
}
