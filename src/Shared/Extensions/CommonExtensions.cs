using System.Runtime.CompilerServices;

namespace Shared.Extensions;

public static class CommonExtensions
{
    public static string PrintClassName(this object value) => value.GetType().Name;

    public static string CreateCallerLog(this string debugName, string message, [CallerMemberName] string caller = "")
    {
        return $"[{debugName}] {caller}: {message}";
    }

    /// The message of the exception and of each inner exception.
    public static string GetMessage(this Exception exception)
    {
        var message = exception.Message;
        for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
        {
            message += $" ({inner.Message})";
        }

        return message;
    }

    public static string ToArrayString<T>(this IEnumerable<T>? values)
    {
        return values == null ? "null" : $"[{string.Join(", ", values)}]";
    }

    /// FNV-1a over the characters: the same value in every process, unlike string.GetHashCode.
    public static int GetStableHashCode(this string value)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var c in value)
            {
                hash = (hash ^ c) * 16777619;
            }

            return hash;
        }
    }

    /// True when one of the device's DNS suffixes is the trusted network's suffix.
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> dnsSuffixes, string? trustedDnsSuffix, bool logWhatYouFind)
    {
        if (string.IsNullOrEmpty(trustedDnsSuffix)) return false;
        var suffixes = dnsSuffixes.ToList();
        if (logWhatYouFind)
        {
            Debug.Log.Info($"DNS suffixes of the device: {suffixes.ToArrayString()}");
        }

        return suffixes.Any(suffix => string.Equals(suffix.TrimEnd('.'), trustedDnsSuffix.TrimEnd('.'), StringComparison.OrdinalIgnoreCase));
    }
}
