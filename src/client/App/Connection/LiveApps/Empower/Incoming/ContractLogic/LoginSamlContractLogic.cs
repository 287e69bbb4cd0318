/*
 * Answers the pending external sign-in action with the UI's live app instance and switch-user
 * flag, then submits it and returns no data.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginSamlContractLogic(LoginSamlContract contract) : EmpowerContractLogic<LoginSamlContract>(contract)
{
    protected override object? Process(LoginSamlContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        // The call is refused with NothingPending when no external sign-in action is waiting.
        var form = Pending<ExternalLoginAction>(statusProvider);
        (form.LiveAppInstance, form.SwitchUser) = (contract.LiveAppInstance, contract.SwitchUser);
        form.SubmitInput();
        return null;
    }
}
