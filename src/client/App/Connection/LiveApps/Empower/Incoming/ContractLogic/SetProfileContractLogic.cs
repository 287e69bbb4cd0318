/*
 * Switches to the profile that the UI names and returns no data; after it succeeds,
 * ContractResponse sends the current state.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetProfileContractLogic(SetProfileContract contract) : EmpowerContractLogic<SetProfileContract>(contract)
{
    protected override object? Process(SetProfileContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        statusProvider.SwitchProfile(contract.Profile);
        return null;
    }
}
