using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// Takes the remedies the gateways ask for.
public interface IRemedyConsumer
{
    void Consume(IConsumable remedy, ConsumableProperties properties);
}
