/*
 * Handles the UI call reporting that an app was cancelled, forwarding its id to the action center
 * and returning no data.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class AppCancelledContractLogic(AppCancelledContract contract) : EmpowerContractLogic<AppCancelledContract>(contract)
{
    protected override object? Process(AppCancelledContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        // A missing Id is sent as an empty string, and a missing action center becomes the
        // NothingPending refusal.
        Required(actionCenter).AppCancelled(contract.Id ?? "");
        return null;
    }
}
