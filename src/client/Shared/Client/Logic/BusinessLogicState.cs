using Time = Shared.Base.Types.Time;

namespace Shared.Client.Logic;

public abstract class BusinessLogicState : InternalState<BusinessLogic>
{
    protected BusinessLogicState(BusinessLogic logic) : base(logic) {}
}

/// Idle state is only used initially and when client sits idle (Waits for the agent to command it)
internal class IdleState(BusinessLogic businessLogic) : BusinessLogicState(businessLogic)
{
    protected override bool IsValidTransition(IInternalState newState)
    {
        return true; // The idle state is always a valid transition.
    }

    public override void Process(Time currentTime)
    {
        // NOP; Idle doesn't process anything
    }
        
    public override string ToString() => "idle";
}

internal class SetupState(BusinessLogic businessLogic) : BusinessLogicState(businessLogic)
{
    /// <summary>
    /// Setup can only move to profile, and profile only back to setup.
    /// </summary>
    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is ProfileState;
    }

    public override void Process(Time currentTime)
    {
        Logic.ProcessSetup(currentTime);
    }

    public override string ToString() => "setup";
}

internal class ProfileState(BusinessLogic businessLogic) : BusinessLogicState(businessLogic)
{
    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is SetupState;
    }

    public override void Process(Time currentTime)
    {
        Logic.ProcessProfile(currentTime);
    }

    public override string ToString() => "profile";
}
