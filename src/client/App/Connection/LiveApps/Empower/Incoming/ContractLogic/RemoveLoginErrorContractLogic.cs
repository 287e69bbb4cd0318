/*
 * Clears the error message on every pending login form; the contract's id is not used.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RemoveLoginErrorContractLogic(RespondGenericContract contract) : EmpowerContractLogic<RespondGenericContract>(contract)
{
    protected override object? Process(RespondGenericContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        // Unlike Pending, this loop never throws. With no pending LoginAction it does nothing, and
        // with several it clears each one.
        foreach (var login in statusProvider.GetPendingConsumerActions().OfType<LoginAction>())
            login.ErrorMessage = null;
        return null;
    }
}
