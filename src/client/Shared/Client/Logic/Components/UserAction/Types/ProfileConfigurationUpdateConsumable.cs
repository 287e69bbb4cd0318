using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// The Controller's new profile configuration, applied when the user agrees.
public class ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration) : IConsumable
{
    public Func<Task> ApplyProfileConfiguration { get; } = applyProfileConfiguration;
}
