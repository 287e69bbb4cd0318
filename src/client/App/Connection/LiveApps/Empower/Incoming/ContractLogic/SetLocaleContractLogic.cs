/*
 * Sets the client's locale to the one the UI chose and returns no data; ContractResponse then
 * sends the current state.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetLocaleContractLogic(SetLocaleContract contract) : EmpowerContractLogic<SetLocaleContract>(contract)
{
    protected override object? Process(SetLocaleContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        statusProvider.SetLocale(contract.Locale);
        return null;
    }
}
