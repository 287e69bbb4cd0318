/*
 * Base for states bound to a logic object: DoTransition asks the current state whether the target
 * is allowed and, if so, has the logic discard this state and prepare the new one.
 */
using Time = Shared.Base.Types.Time;

namespace Shared.Client.Logic;

public abstract class InternalState<T> : IInternalState where T : IStateLogic
{
    protected readonly T Logic;

    public abstract void Process(Time currentTime);
    protected abstract bool IsValidTransition(IInternalState newState);

    internal InternalState(T logic)
    {
        Logic = logic;
    }

    public bool DoTransition(IInternalState newState)
    {
        if (!IsValidTransition(newState))
        {
            return false;
        }

        Logic.DiscardState(this);
        Logic.PrepareState(newState);
        return true;
    }
}
