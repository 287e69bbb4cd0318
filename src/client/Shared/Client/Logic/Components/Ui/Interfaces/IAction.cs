namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// Something the Action Center asks the user for.
public interface IAction
{
    /// Actions of one group are answered together: answering one removes the others.
    List<string> GroupIds { get; }
    ActionState State { get; }
    void WaitForUserInput();
    void Finish();
}
