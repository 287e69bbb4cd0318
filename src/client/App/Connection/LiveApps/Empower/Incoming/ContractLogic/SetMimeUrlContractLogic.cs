/*
 * Adds a profile from the URL that the UI gives, passing the AutoLogin flag along, and turns a
 * returned error into a refusal.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetMimeUrlContractLogic(UrlContract contract) : EmpowerContractLogic<UrlContract>(contract)
{
    protected override object? Process(UrlContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        // Blocks until the asynchronous add finishes, so the answer reflects its outcome.
        var error = statusProvider.SetupLogic.AddProfileAsync(contract.Url, contract.AutoLogin).GetAwaiter().GetResult();
        // A null error means success with no data; otherwise the error's message becomes the
        // refusal.
        return error == null ? null : throw new ErrorMessageException(error.Message);
    }
}
