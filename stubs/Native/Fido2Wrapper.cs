// Managed stand-in for the product's native FIDO2 library (the security-key device access, reached by P/Invoke in
// the product). There is no security-key device here: every request for an assertion answers that no key is
// present, as the library does on a machine without one. Left out: everything that talks to a real key.
namespace Shared.FIDO2;

public static class Fido2Wrapper
{
    public delegate void LogCallback(string text);

    public enum Fido2ShimLogLevel { Level2, Debug, Info, Warn, Error }

    public enum Fido2Result { OK, NO_DEVICE }

    public static void shim_fido2_set_log_callback(LogCallback callback, Fido2ShimLogLevel level) =>
        callback($"FIDO2 stand-in (log level {level}): no security-key device support");

    /// Asks the security key to sign the challenge; without a device there is no assertion.
    public static Fido2Result shim_fido2_get_assertion(string challenge, string? pin, out string? assertion)
    {
        assertion = null;
        return Fido2Result.NO_DEVICE;
    }
}
