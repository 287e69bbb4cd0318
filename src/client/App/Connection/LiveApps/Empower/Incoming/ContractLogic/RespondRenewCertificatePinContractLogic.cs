using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : EmpowerContractLogic<RespondCertificatePinContract>(contract)
{
    protected override object? Process(RespondCertificatePinContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        Find<EnterPasswordAction>(statusProvider, contract.Id).RespondWithCertificate(contract.Pin);
        return null;
    }
}
