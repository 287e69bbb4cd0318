// Managed stand-in for the product's native FIDO2 library (the security-key device access, reached by P/Invoke in
// the product). There is no security-key device here: the only call made so far sets the log callback, which
// gets one line saying so. Left out: everything that talks to a key (nothing calls it yet).
namespace Shared.FIDO2;

public static class Fido2Wrapper
{
    public delegate void LogCallback(string text);

    public enum Fido2ShimLogLevel { Level2, Debug, Info, Warn, Error }

    public static void shim_fido2_set_log_callback(LogCallback callback, Fido2ShimLogLevel level) =>
        callback($"FIDO2 stand-in (log level {level}): no security-key device support");
}
