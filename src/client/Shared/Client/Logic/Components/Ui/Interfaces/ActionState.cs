/*
 * The states an action moves through, ending in completion or cancellation.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces;

public enum ActionState
{
    Created,
    WaitingForInput,
    Submitted,
    Completed,
    Canceled
}
