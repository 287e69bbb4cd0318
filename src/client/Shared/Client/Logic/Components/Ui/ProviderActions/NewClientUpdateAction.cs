/*
 * Starts the installer of a downloaded update in the background when the user accepts.
 */
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// A downloaded client update; accepting it starts the installer.
public class NewClientUpdateAction(UpdateClientResult result) : UserAction(null, null)
{
    public UpdateClientResult Result { get; } = result;

    public override void Respond()
    {
        ErrorMessage? error = null;
        // A null StartUpdateAction or a false result gives its error, or else a generic internal
        // error; a true result completes the action.
        RespondWith(() => Result.StartUpdateAction?.Invoke(out error) == true ? null : error ?? new ErrorMessage(Resources.DisplayMessages.InternalError));
    }
}
