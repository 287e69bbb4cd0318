using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : EmpowerContractLogic<RespondCredentialsContract>(contract)
{
    protected override object? Process(RespondCredentialsContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        Find<EnterPasswordAction>(statusProvider, contract.Id).Respond(contract.Password);
        return null;
    }
}
