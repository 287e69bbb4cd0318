/*
 * Handles the UI call reporting that an app was triggered, forwarding the contract's Id to the
 * action center; it returns no data.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class AppTriggeredContractLogic(AppTriggeredContract contract) : EmpowerContractLogic<AppTriggeredContract>(contract)
{
    protected override object? Process(AppTriggeredContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        // When there is no action center, Required throws the NothingPending refusal.
        Required(actionCenter).AppTriggered(contract.Id);
        return null;
    }
}
