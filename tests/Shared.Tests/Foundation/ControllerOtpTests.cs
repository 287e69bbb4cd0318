/*
 * Checks which message GetOtpErrorMessage picks. In the table, invalid input gives InvalidOtp for
 * a plain code and AdditionalAuthenticationFailed for push or FIDO2, while a push failure whose
 * input is valid gives InternalError.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Resources;
using Xunit;

namespace Shared.Tests.Foundation;

public class ControllerOtpTests
{
    [Theory]
    [InlineData(false, false, true, nameof(DisplayMessages.InvalidOtp))]
    [InlineData(true, false, true, nameof(DisplayMessages.AdditionalAuthenticationFailed))]
    [InlineData(false, true, true, nameof(DisplayMessages.AdditionalAuthenticationFailed))]
    [InlineData(true, false, false, nameof(DisplayMessages.InternalError))]
    public void ChoosesTheMessageForTheKindOfFailure(bool isPush, bool isFido2, bool isInvalidInput, string expectedKey)
    {
        Assert.Equal(I18NHelper.Localize(expectedKey), ControllerOtp.GetOtpErrorMessage(isPush, isFido2, isInvalidInput));
        // The key must localize to a text other than itself, so a missing resource cannot pass by
        // comparing the key with itself.
        Assert.NotEqual(expectedKey, I18NHelper.Localize(expectedKey));
    }
}
