/*
 * Removes a stored profile chosen by the UI, matching the contract's Profile against each
 * profile's Id or its Name.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RemoveProfileContractLogic(SetProfileContract contract) : EmpowerContractLogic<SetProfileContract>(contract)
{
    protected override object? Process(SetProfileContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        // Find takes the first profile whose Id or Name matches; with no match, the call is
        // refused with the NothingPending message.
        var profile = statusProvider.AppSettings.Setup.Profiles.Find(p => p.Id == contract.Profile || p.Name == contract.Profile)
                      ?? throw new ErrorMessageException(I18NHelper.Localize("NothingPending"));
        // The returned task is not awaited, so the call returns before the removal completes.
        statusProvider.SetupLogic.RemoveProfileAsync(profile);
        return null;
    }
}
