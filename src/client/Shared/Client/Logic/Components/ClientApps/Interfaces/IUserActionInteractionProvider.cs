using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

/// Shows the remedies of an app shortcut and tells the listener when the user has answered them.
public interface IUserActionInteractionProvider
{
    void TryRemoveExisting();
    void CreateUserInteraction(IConsumable consumable, IUserActionEndListener listener, ConsumableProperties properties);
    void CreateMultipleUserInteractions(List<IConsumable> consumables, IUserActionEndListener listener, ConsumableProperties properties);
}
