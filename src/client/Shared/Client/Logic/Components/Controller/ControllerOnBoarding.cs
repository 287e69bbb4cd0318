using System.Text.RegularExpressions;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller {
    /// <summary>
    /// Builds the key under which an on-boarding cookie is stored, scoped to the controller's CA,
    /// the user and the device.
    /// </summary>
    public static class ControllerOnBoarding {
        /// <summary>
        /// Generate the on-boarding cookie key from the given information.
        /// The user section is generated from the provider.
        /// </summary>
        public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo) {
            var userSection = provider.CreateDistinguishedOnBoardingCookieKey();
            return DistinguishedOnBoardingCookieKey(caCertificate, userSection, deviceInfo);
        }

        /// <summary>
        /// Generate the on-boarding cookie key from the given information.
        /// </summary>
        /// <param name="userSection">The returned value from <see cref="IdentityProvider.CreateDistinguishedOnBoardingCookieKey"/>.</param>
        public static string DistinguishedOnBoardingCookieKey(string caCertificate, string userSection, DeviceInfo deviceInfo) {
            // Providers that yield no user section get no key, and null is returned.
            if (string.IsNullOrEmpty(userSection))
                return null;

            var prefix = GetOnBoardingPrefix(caCertificate);
            return $"{prefix}-{userSection}-{deviceInfo.DeviceId}";
        }

        public static string GetOnBoardingPrefix(string caCertificate) {
            var fingerPrint = caCertificate.GetSha256ThumbprintLower();
            // Splits the lowercase SHA-256 hex into colon-separated pairs, so "ab12cd" becomes
            // "ab:12:cd". The lookahead keeps a colon off the end.
            return "onboardingcookie-" + Regex.Replace(fingerPrint.ToLower(), "(..(?!$))", "$1:");
        }
    }
}
