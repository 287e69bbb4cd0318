/*
 * Copies the username, the password and the two stored-credential flags from the UI into the
 * pending credentials sign-in action, then submits it and returns no data.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCredentialsContractLogic(LoginCredentialsContract contract) : EmpowerContractLogic<LoginCredentialsContract>(contract)
{
    protected override object? Process(LoginCredentialsContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        // Only the first pending action of this kind is used; with none, the call is refused with
        // NothingPending.
        var form = Pending<AuthenticationLoginAction>(statusProvider);
        (form.Username, form.Password, form.RememberMe, form.UseStoredCredentials) =
            (contract.Username, contract.Password, contract.RememberMe, contract.UseStoredCredentials);
        // The action is submitted only after all four fields are assigned.
        form.SubmitInput();
        return null;
    }
}
