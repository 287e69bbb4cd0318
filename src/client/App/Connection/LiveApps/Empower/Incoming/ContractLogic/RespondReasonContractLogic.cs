/*
 * Sends the user's reason to the reason action that the UI names by id.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondReasonContractLogic(RespondReasonContract contract) : EmpowerContractLogic<RespondReasonContract>(contract)
{
    protected override object? Process(RespondReasonContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        // Find refuses with NothingPending when no action has the id, or when the action with that
        // id is not a ReasonAction.
        Find<ReasonAction>(statusProvider, contract.Id).Respond(contract.Reason);
        return null;
    }
}
