/*
 * Picks the user-facing OTP failure message. Failures not caused by invalid input give
 * InternalError, invalid push or FIDO2 input gives AdditionalAuthenticationFailed, and other
 * invalid input gives InvalidOtp.
 */
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller {
    public static class ControllerOtp {
        public static string GetOtpErrorMessage(bool isPush, bool isFIDO2, bool isInvalidInput) {
            var errorMessage = DisplayMessages.InvalidOtp;
            if(!isInvalidInput)
                errorMessage = DisplayMessages.InternalError;
            else if (isPush || isFIDO2)
                errorMessage = DisplayMessages.AdditionalAuthenticationFailed;
            return errorMessage;
        }
    }
}
