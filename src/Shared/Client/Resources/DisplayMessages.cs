/*
 * Localized user-facing texts. Each property passes its own name to I18NHelper.Localize, and the
 * lookup runs again on every read because the properties are expression-bodied.
 */
namespace Shared.Client.Resources;

public static class DisplayMessages
{
    /// <summary>
    /// nameof keeps each key equal to its property name, so renaming a property changes the key it
    /// looks up and needs a matching resource entry.
    /// </summary>
    public static string AdditionalAuthenticationFailed => I18NHelper.Localize(nameof(AdditionalAuthenticationFailed));
    public static string ApiIncompatibleError => I18NHelper.Localize(nameof(ApiIncompatibleError));
    /// <summary>
    /// This is also the text that certificate sign-in shows when it fails.
    /// </summary>
    public static string CertificateFailed => I18NHelper.Localize(nameof(CertificateFailed));
    public static string ControllerConnectionError => I18NHelper.Localize(nameof(ControllerConnectionError));
    public static string InternalError => I18NHelper.Localize(nameof(InternalError));
    public static string InvalidCertificateError => I18NHelper.Localize(nameof(InvalidCertificateError));
    public static string InvalidClaimsToken => I18NHelper.Localize(nameof(InvalidClaimsToken));
    public static string InvalidIdentityProvider => I18NHelper.Localize(nameof(InvalidIdentityProvider));
    public static string InvalidOtp => I18NHelper.Localize(nameof(InvalidOtp));
    public static string InvalidPassword => I18NHelper.Localize(nameof(InvalidPassword));
    public static string LicenseError => I18NHelper.Localize(nameof(LicenseError));
    public static string LoginFailed => I18NHelper.Localize(nameof(LoginFailed));
    public static string NoEntitlementToken => I18NHelper.Localize(nameof(NoEntitlementToken));
    public static string NotAController => I18NHelper.Localize(nameof(NotAController));
    public static string OnBoardingFailedError => I18NHelper.Localize(nameof(OnBoardingFailedError));
    public static string PleaseContactYourAdministrator => I18NHelper.Localize(nameof(PleaseContactYourAdministrator));
    public static string SamlFailed => I18NHelper.Localize(nameof(SamlFailed));
}
