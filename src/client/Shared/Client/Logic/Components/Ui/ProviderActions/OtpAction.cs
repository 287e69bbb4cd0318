using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// Asks for a one-time password (or a push confirmation); the Controller answers with a new claims token.
public class OtpAction(RemedyOtp remedy, IRemedyActionHandler remedyActionHandler, IdentityProvider identityProvider)
    : UserAction(remedy.ActionIdentifier, remedy.GroupId)
{
    private CancellationTokenSource _cancellation = new();
    private IOtpSeed? _seed;

    public bool Push => _seed is PushOtp;

    /// Answers with the code; a push or security-key seed, or one not yet known, needs no code.
    public void Respond(string? otp)
    {
        if (_seed is not (null or PushOtp or FIDO2Otp) && Refuse(otp)) return;
        _cancellation = new CancellationTokenSource();
        var cancellation = _cancellation;
        RespondWith(() =>
        {
            try
            {
                if (_seed == null && !remedyActionHandler.InitializeOtpSeed(identityProvider, remedy.RemedyProperties.ProviderId, out _seed))
                {
                    return new ErrorMessage(Resources.DisplayMessages.InternalError);
                }

                remedyActionHandler.ValidateOtp(identityProvider, new OtpRequestInformation(remedy.RemedyProperties)
                {
                    Otp = otp,
                    State = (_seed as RadiusChallenge)?.State,
                    Push = _seed is PushOtp,
                    SendPassword = (_seed as PushOtp)?.SendPassword ?? false,
                    FIDO2 = _seed is FIDO2Otp
                }, () => cancellation.IsCancellationRequested);
                return null;
            }
            catch (ErrorMessageException e)
            {
                return e.ErrorMessage;
            }
        });
    }

    /// Whatever the Controller answers to a running request is dropped.
    public void StopTask() => _cancellation.Cancel();
}
