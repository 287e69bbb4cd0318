using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// Asks the user for a reason; the reason becomes a device claim.
public class ReasonAction(RemedyReason remedy, IDeviceClaimsHandler deviceClaimsHandler) : UserAction(remedy.ActionIdentifier, remedy.GroupId)
{
    public void Respond(string reason)
    {
        if (Refuse(reason)) return;
        deviceClaimsHandler.AddReasonClaim(remedy.RemedyProperties.ClaimSuffix, reason);
        Complete();
    }
}
