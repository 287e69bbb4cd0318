using System.Net;

namespace Shared.Utility.Url;

public static class DNSLookup
{
    /// Resolves the host within the timeout; throws SocketException, or IOException on a time-out.
    public static void Resolve(string host, int timeoutSeconds, out IPHostEntry hostEntry)
    {
        var lookup = Dns.GetHostEntryAsync(host);
        // WaitAny returns -1 on a time-out; the lookup itself keeps running.
        if (Task.WaitAny([lookup], TimeSpan.FromSeconds(timeoutSeconds)) == -1)
        {
            throw new IOException($"Looking up '{host}' timed out after {timeoutSeconds} s.");
        }

        // GetResult rethrows the lookup's own exception, not an AggregateException.
        hostEntry = lookup.GetAwaiter().GetResult();
    }
}
