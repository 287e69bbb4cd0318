/*
 * An OTP seed for which OtpAction needs no code.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class FIDO2Otp : OtpSeedWithTimeout;
