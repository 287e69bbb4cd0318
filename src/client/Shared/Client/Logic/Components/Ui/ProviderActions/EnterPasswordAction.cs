using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// Asks the user to enter the password again; the Controller answers with a new claims token.
public class EnterPasswordAction(RemedyEnterPassword remedy, IRemedyActionHandler remedyActionHandler)
    : UserAction(remedy.ActionIdentifier, remedy.GroupId)
{
    public void Respond(string password)
    {
        if (Refuse(password)) return;
        RespondWith(() =>
        {
            remedyActionHandler.ValidateEnterPassword(new EnterPasswordInfo(remedy.RemedyProperties) { Password = password }, out var error);
            return error;
        });
    }
}
