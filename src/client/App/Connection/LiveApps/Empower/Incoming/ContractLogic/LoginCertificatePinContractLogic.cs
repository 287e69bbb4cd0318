/*
 * Fills the pending certificate sign-in action with the UI's PIN, or with its request to cancel
 * PIN entry, then submits the action and returns no data.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificatePinContractLogic(LoginCertificateContract contract) : EmpowerContractLogic<LoginCertificateContract>(contract)
{
    protected override object? Process(LoginCertificateContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        // Throws the NothingPending refusal when no certificate sign-in action is waiting.
        var form = Pending<CertificateLoginAction>(statusProvider);
        (form.Pin, form.CancelPin) = (contract.Pin, contract.CancelPin);
        // Both fields are set before the action is submitted, so the submission carries them.
        form.SubmitInput();
        return null;
    }
}
