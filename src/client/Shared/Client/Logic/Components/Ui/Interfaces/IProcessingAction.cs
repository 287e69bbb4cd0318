namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// An action whose answer is being worked on.
public interface IProcessingAction
{
    bool Processing { get; set; }
    event ProcessingDoneDelegate OnProcessingDone;
}
