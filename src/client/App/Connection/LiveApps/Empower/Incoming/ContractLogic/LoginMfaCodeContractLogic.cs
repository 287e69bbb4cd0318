/*
 * Puts the one-time code from the UI into the pending OTP sign-in action and submits it, returning
 * no data; the FIDO2 PIN call reuses this class.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : EmpowerContractLogic<LoginMfaCodeContract>(contract)
{
    protected override object? Process(LoginMfaCodeContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        // With no pending OTP action, the call is refused as NothingPending.
        var form = Pending<OtpLoginAction>(statusProvider);
        form.Pin = contract.Pin;
        form.SubmitInput();
        return null;
    }
}
