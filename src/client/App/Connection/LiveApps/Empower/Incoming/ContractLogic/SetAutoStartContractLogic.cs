/*
 * Passes the UI's auto-start choice to the status provider and returns no data; ContractResponse
 * then pushes the updated state.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetAutoStartContractLogic(SetAutoStartContract contract) : EmpowerContractLogic<SetAutoStartContract>(contract)
{
    protected override object? Process(SetAutoStartContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        statusProvider.SetAutoStart(contract.AutoStart);
        return null;
    }
}
