using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaFido2PinContractLogic(RespondMfaContract contract) : EmpowerContractLogic<RespondMfaContract>(contract)
{
    protected override object? Process(RespondMfaContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        Find<OtpAction>(statusProvider, contract.Id).Respond(contract.Pin);
        return null;
    }
}
