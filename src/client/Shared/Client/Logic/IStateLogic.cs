/*
 * Logic that readies an IInternalState and later discards that state.
 */
namespace Shared.Client.Logic;

public interface IStateLogic
{
    void PrepareState(IInternalState state);
    void DiscardState(IInternalState state);
}
