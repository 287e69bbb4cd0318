/*
 * Builds the consumable that asks the user for one remedy and chooses its class by the remedy's
 * type. OTP, password and reason remedies also get properties built from the parameters. Any other
 * type becomes a plain displayed message.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Remedies;

public static class RemedyCreation
{
    /// The consumable that asks the user for an app shortcut's remedy.
    public static IConsumable CreateConsumable(ClientAppRemedy remedy)
    {
        var type = RemedyType.GetRemedyType(remedy);
        var parameters = remedy.Params;
        // A missing claim suffix becomes empty; the provider id is passed as given and may be
        // null.
        var properties = new RemedyProperties(parameters.ClaimSuffix ?? "", parameters.ProviderId, parameters.Message);
        if (type.Equals(RemedyType.Otp))
            return new RemedyOtp(parameters.Message, properties, parameters.ActionIdentifier, remedy.GroupId);
        if (type.Equals(RemedyType.Password))
            return new RemedyEnterPassword(parameters.Message, properties, parameters.ActionIdentifier, remedy.GroupId);
        if (type.Equals(RemedyType.Reason))
            return new RemedyReason(parameters.Message, properties, parameters.ActionIdentifier, remedy.GroupId);
        return new RemedyDisplayMessage(parameters.Message, parameters.ActionIdentifier, remedy.GroupId);
    }
}
