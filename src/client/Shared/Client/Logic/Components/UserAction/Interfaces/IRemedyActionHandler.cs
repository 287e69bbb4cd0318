/*
 * Called by the user actions from background tasks. For isCanceled, OtpAction passes a callback
 * that reports whether StopTask was called.
 */
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// Sends the user's answers to remedies to the Controller.
public interface IRemedyActionHandler
{
    bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);
    void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);
    bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);
}
