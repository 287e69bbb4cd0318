/*
 * Passes the UI's auto-SAML choice to the status provider and returns no data; ContractResponse
 * then sends the current state to the UI.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetAutoSamlContractLogic(SetAutoSamlContract contract) : EmpowerContractLogic<SetAutoSamlContract>(contract)
{
    protected override object? Process(SetAutoSamlContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        statusProvider.SetAutoSaml(contract.AutoSaml);
        return null;
    }
}
