/*
 * A state that is processed with the current time and can transition to another.
 */
using Time = Shared.Base.Types.Time;

namespace Shared.Client.Logic;

public interface IInternalState
{
    void Process(Time currentTime);
    bool DoTransition(IInternalState newState);
}
