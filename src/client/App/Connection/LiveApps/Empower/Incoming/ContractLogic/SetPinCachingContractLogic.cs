/*
 * Passes the UI's PIN caching choice to the status provider and returns no data; ContractResponse
 * then sends the current state.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetPinCachingContractLogic(SetPinCachingContract contract) : EmpowerContractLogic<SetPinCachingContract>(contract)
{
    protected override object? Process(SetPinCachingContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        statusProvider.SetPinCaching(contract.PinCaching);
        return null;
    }
}
