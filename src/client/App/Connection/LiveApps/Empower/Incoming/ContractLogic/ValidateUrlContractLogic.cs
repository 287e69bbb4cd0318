/*
 * Checks a profile URL from the UI without adding it, answering with the controller URL and the
 * profile name that it parses to.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ValidateUrlContractLogic(UrlContract contract) : EmpowerContractLogic<UrlContract>(contract)
{
    protected override object? Process(UrlContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        try
        {
            // A FormatException from parsing becomes the localized InvalidProfileUrl refusal; any
            // other exception passes through.
            var profile = ProfileUrl.Parse(contract.Url);
            // The anonymous object's url and name become the fields of the response data.
            return new { url = profile.ControllerUrl.ToString(), name = profile.Name };
        }
        catch (FormatException)
        {
            throw new ErrorMessageException(I18NHelper.Localize("InvalidProfileUrl"));
        }
    }
}
