/*
 * Handles the UI call that activates a user action: it passes the contract's Id to the action
 * center and returns no data.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ActivateActionContractLogic(UserActionContract contract) : EmpowerContractLogic<UserActionContract>(contract)
{
    protected override object? Process(UserActionContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        // When there is no action center, Required throws the localized NothingPending refusal.
        Required(actionCenter).ActivateAction(contract.Id);
        return null;
    }
}
