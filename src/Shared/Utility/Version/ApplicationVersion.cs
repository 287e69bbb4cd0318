/*
 * Reads the assembly's version once, preferring the informational version, and keeps only the part
 * before any '+'.
 */
using System.Reflection;

namespace Shared.Utility.Version;

public class ApplicationVersion
{
    private static readonly ApplicationVersion Instance = new(
        typeof(ApplicationVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(ApplicationVersion).Assembly.GetName().Version?.ToString() ?? "0.0.0");

    private ApplicationVersion(string version)
    {
        // For example, "1.2.3+abc" becomes "1.2.3"; a string without '+' is kept whole.
        Version = version.Split('+')[0];
    }

    public string Version { get; }

    public static ApplicationVersion? Current() => Instance;
}
