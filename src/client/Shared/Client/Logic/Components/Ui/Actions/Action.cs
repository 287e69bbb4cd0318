using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui.Actions;

/// The base of every action: its groups and the state the user's answer moves it through.
public abstract class Action : IAction
{
    public event ActionStateChangedDelegate OnStateChange;

    public List<string> GroupIds { get; } = new();

    public ActionState State { get; private set; } = ActionState.Created;

    public virtual void WaitForUserInput() => SetState(ActionState.WaitingForInput);

    /// The Action Center is done with the action; it completes unless it was canceled.
    public virtual void Finish()
    {
        if (State != ActionState.Canceled)
        {
            SetState(ActionState.Completed);
        }
    }

    protected void Submit() => SetState(ActionState.Submitted);

    protected void Cancel() => SetState(ActionState.Canceled);

    protected void Complete() => SetState(ActionState.Completed);

    private void SetState(ActionState state)
    {
        State = state;
        OnStateChange?.Invoke(state);
    }
}
