using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// An action the UI shows by its id until the user answers or dismisses it.
public abstract class UserAction : ProcessingAction, IUserAction
{
    protected UserAction(string? id, string? groupId)
    {
        Id = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;
        GroupIds.Add(string.IsNullOrEmpty(groupId) ? Id : groupId);
    }

    public string Id { get; }
    public string? Message { get; init; }
    public string? DisplayName { get; set; }
    public bool ShowFullscreen { get; set; }
    public bool Dismissable { get; set; } = true;
    public virtual bool NotSupported => false;
    public bool Active { get; private set; }
    public ErrorMessage? ErrorMessage { get; protected set; }

    public virtual void Activate() => Active = true;

    public virtual void Deactivate() => Active = false;

    /// The user answered the action; plain actions are then done.
    public virtual void Respond() => Complete();

    public void Dismiss() => Cancel();

    /// Runs the answer in the background; on a failure the action keeps its error and waits for a new answer.
    protected void RespondWith(Func<ErrorMessage?> work)
    {
        ErrorMessage = null;
        SubmitWithProcessing();
        Task.Run(() =>
        {
            try
            {
                ErrorMessage = work();
            }
            catch (Exception e)
            {
                ErrorMessage = new ErrorMessage(e.Message);
            }

            if (ErrorMessage == null)
            {
                Complete();
                return;
            }

            Processing = false;
        });
    }

    /// An empty answer is refused at once.
    protected bool Refuse(string? answer)
    {
        if (!string.IsNullOrWhiteSpace(answer)) return false;
        ErrorMessage = new ErrorMessage(Resources.I18NHelper.Localize("EmptyAnswer"));
        Processing = false;
        return true;
    }
}
