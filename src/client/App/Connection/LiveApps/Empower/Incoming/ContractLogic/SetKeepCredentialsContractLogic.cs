/*
 * Hands the UI's keep-credentials choice to the status provider and returns no data; after this
 * succeeds, ContractResponse sends the current state.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract) : EmpowerContractLogic<SetKeepCredentialsContract>(contract)
{
    protected override object? Process(SetKeepCredentialsContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        statusProvider.SetKeepCredentials(contract.KeepCredentials);
        return null;
    }
}
