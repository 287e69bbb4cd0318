/*
 * Holds the client's runtime options, mostly mutable flags, next to the Setup it was built with;
 * the multi-user flag and Setup are fixed once the object is constructed.
 */
using Shared.Client.Logic.Components.Setup;
using Shared.Ssl;

namespace Shared.Client.App
{
    public class AppSettings
    {
        public AppSettings(Setup setup)
        {
            // True only when shim_mum_enable returns OK; any other result leaves the flag false
            // for the object's lifetime.
            IsMultiUser = SslWrapper.shim_mum_enable() == SslWrapper.ShimMumResult.OK;
            Setup = setup;
        }

        public bool AutoStart { get; set; }
        public bool AutoSaml { get; set; }
        public bool KeepCredentials { get; set; }
        public bool PinCaching { get; set; }
        public DeviceClaims.ClientType ClientType { get; init; }
        public bool IsMultiUser { get; }
        public bool NoIntroMessage { get; set; }
        public string? BrowserHost { get; set; }
        public Setup Setup { get; }

        public override string ToString()
        {
            return $"AutoStart: {AutoStart}, ClientType: {ClientType}";
        }
    }
}
