/*
 * Answers on-demand device claims on Linux. It reads file facts and hashes from disk and process
 * names from the process table. It asks systemd for service state by running systemctl with a
 * 5-second limit. Registry claims always answer absent, and file versions are always null. A
 * missing file yields null, and a failed or missing systemctl yields false or an empty list.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.App.Platform;

/// Answers the Controller's on-demand claims from the files, processes and systemd services of this Linux machine.
public class OnDemandClaimProvider : IOnDemandClaimProvider
{
    private const int SystemctlTimeoutMs = 5_000;

    public bool FileExists(string path) => File.Exists(path);

    /// <summary>
    /// Null for a missing file, so the caller can tell "absent" from a size of 0.
    /// </summary>
    public long? FileSize(string path) => File.Exists(path) ? new FileInfo(path).Length : null;

    /// Linux file systems often keep no birth time; FileInfo then falls back to the oldest time it has.
    public string? FileCreated(string path) => File.Exists(path) ? new FileInfo(path).CreationTimeUtc.ToString("o") : null;

    /// <summary>
    /// The "o" format gives an ISO 8601 round-trip string in UTC.
    /// </summary>
    public string? FileUpdated(string path) => File.Exists(path) ? new FileInfo(path).LastWriteTimeUtc.ToString("o") : null;

    /// ELF binaries carry no version resource.
    public string? FileVersion(string path) => null;

    public string? FileSHA512(string path)
    {
        if (!File.Exists(path)) return null;
        // The hash is computed from a stream, so large files are not loaded into memory at once.
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA512.HashData(stream));
    }

    /// <summary>
    /// Exact, case-sensitive match on process names, without a path or extension.
    /// </summary>
    public bool ProcessRunning(string name) => ProcessList().Contains(name);

    public IEnumerable<string> ProcessList()
    {
        var names = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // ProcessName throws InvalidOperationException for a process that has exited
                    // since the list was taken. Such processes are skipped, and each Process
                    // object is disposed either way.
                    names.Add(process.ProcessName);
                }
                catch (InvalidOperationException)
                {
                    // It exited meanwhile.
                }
            }
        }

        return names;
    }

    /// <summary>
    /// A null result, from a missing systemctl or a timeout, counts as not running.
    /// </summary>
    public bool ServiceRunning(string name) => RunSystemctl("is-active", "--quiet", "--", name)?.ExitCode == 0;

    public ComparableList ServiceList()
    {
        // Each output line starts with the unit name. For example, "cron.service loaded active
        // running ..." yields "cron" once the suffix is removed.
        var result = RunSystemctl("list-units", "--type=service", "--state=running", "--no-legend", "--plain");
        if (result is not { ExitCode: 0 }) return new ComparableList();
        return new ComparableList(result.Value.Output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split(' ', 2)[0])
            .Select(unit => unit.EndsWith(".service", StringComparison.Ordinal) ? unit[..^".service".Length] : unit));
    }

    /// The Windows registry does not exist here.
    public bool RegExists(string path) => false;

    public string? RegQuery(string path) => null;

    private static (int ExitCode, string Output)? RunSystemctl(params string[] args)
    {
        // Searches PATH first, then /usr/bin and /bin, and takes the first folder that contains
        // systemctl.
        var systemctl = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Append("/usr/bin").Append("/bin")
            .Select(folder => Path.Combine(folder, "systemctl"))
            .FirstOrDefault(File.Exists);
        if (systemctl == null) return null;

        var startInfo = new ProcessStartInfo(systemctl) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // ArgumentList passes each argument unchanged without shell parsing. The "--" before a
        // service name stops systemctl from reading it as an option.
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo);
        if (process == null) return null;
        var output = process.StandardOutput.ReadToEndAsync();
        // stderr is drained and discarded so that a full pipe cannot stall systemctl.
        _ = process.StandardError.ReadToEndAsync();
        // A process still running after 5 seconds is killed, and the call returns null.
        if (!process.WaitForExit(SystemctlTimeoutMs))
        {
            process.Kill();
            Log.Warn($"'systemctl {string.Join(' ', args)}' did not finish within {SystemctlTimeoutMs} ms.");
            return null;
        }

        // The process has exited, so Result waits at most for the last buffered output.
        return (process.ExitCode, output.Result);
    }
}
