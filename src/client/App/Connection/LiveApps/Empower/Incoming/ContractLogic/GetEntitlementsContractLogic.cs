using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class GetEntitlementsContractLogic(EmptyContract contract) : EmpowerContractLogic<EmptyContract>(contract)
{
    protected override object? Process(EmptyContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        return statusProvider.SessionDetailsHandler.GetEntitlementsContracts();
    }
}
