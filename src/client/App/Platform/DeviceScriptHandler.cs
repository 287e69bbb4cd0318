/*
 * Manages Controller device scripts in one local folder. CheckScripts compares each listed
 * script's SHA-256 with the file on disk, reports matches in found, and returns the names and
 * paths still to download. It also remembers the listed names for CleanUp. SaveScriptsAsync writes
 * only downloads whose content matches their checksum, as owner-only files. RunDeviceScriptAsync
 * runs one script with a timeout and returns its trimmed standard output.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;

namespace Shared.Client.App.Platform;

/// Keeps the Controller's device scripts in one folder, checked by SHA-256, and runs them.
[UnsupportedOSPlatform("windows")]
public class DeviceScriptHandler : IDeviceScriptHandler
{
    /// <summary>
    /// Read, write and execute for the owner only, applied to both the folder and each script.
    /// </summary>
    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    private readonly string _scriptsFolder;
    /// <summary>
    /// Names listed by the most recent CheckScripts. Before any check it is empty, so CleanUp would
    /// delete every file in the folder.
    /// </summary>
    private HashSet<string> _listed = new();

    public DeviceScriptHandler(string scriptsFolder)
    {
        _scriptsFolder = scriptsFolder;
    }

    /// <summary>
    /// A file counts as found only if it exists and its hash matches. A missing file and a changed
    /// file both end up in the returned download map.
    /// </summary>
    public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> checksums, out Dictionary<string, string>? found)
    {
        found = new Dictionary<string, string>();
        // Replaced on every check, before any file is examined.
        _listed = checksums.Select(checksum => checksum.Name).ToHashSet();
        var toDownload = new Dictionary<string, string>();
        foreach (var checksum in checksums)
        {
            var path = Path.Combine(_scriptsFolder, checksum.Name);
            if (File.Exists(path) && IsChecksum(SHA256.HashData(File.ReadAllBytes(path)), checksum.Checksum))
                found[checksum.Name] = path;
            else
                toDownload[checksum.Name] = path;
        }

        return toDownload;
    }

    public async Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> download)
    {
        var files = await download.ConfigureAwait(false);
        // Creates the folder with owner-only permissions if it does not exist yet.
        Directory.CreateDirectory(_scriptsFolder, OwnerOnly);
        foreach (var file in files)
        {
            var path = Path.Combine(_scriptsFolder, file.Name);
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(file.Content);
            }
            catch (FormatException)
            {
                // Content that is not valid base64 becomes empty bytes, which then goes through
                // the same checksum test.
                bytes = [];
            }

            if (!IsChecksum(SHA256.HashData(bytes), file.Checksum))
            {
                // Removes any file already stored under that name, so a rejected download leaves
                // no stale script behind.
                File.Delete(path);
                Log.Warn($"Device script '{file.Name}' does not match its checksum; it was not saved.");
                continue;
            }

            await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
            // Permissions are set after writing, which also gives the owner the execute bit that
            // direct execution needs.
            File.SetUnixFileMode(path, OwnerOnly);
            Log.Info($"Device script '{file.Name}' saved.");
        }
    }

    public async Task<string> RunDeviceScriptAsync(Task<string> scriptPath, string? args, int timeoutMs)
    {
        var path = await scriptPath.ConfigureAwait(false);
        if (!File.Exists(path)) throw new FileNotFoundException($"Device script '{path}' is missing.", path);

        // Files ending in .sh, in any letter case, are run through /bin/sh with the quoted path.
        // Any other file is executed directly. args is appended unescaped in both cases.
        var isShell = path.EndsWith(".sh", StringComparison.OrdinalIgnoreCase);
        var startInfo = new ProcessStartInfo(isShell ? "/bin/sh" : path)
        {
            Arguments = isShell ? $"\"{path}\" {args}" : args ?? "",
            WorkingDirectory = _scriptsFolder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Device script '{path}' did not start.");
        // Closing standard input makes a script that reads input see end-of-file instead of
        // waiting.
        process.StandardInput.Close();
        // Both pipes are read concurrently before waiting for exit, so a script that fills one
        // pipe cannot block forever.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // A timeout of zero or less means no limit.
        using var timeout = new CancellationTokenSource(timeoutMs > 0 ? timeoutMs : Timeout.Infinite);
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            var result = (await output.WaitAsync(timeout.Token).ConfigureAwait(false)).Trim();
            var errorText = await error.WaitAsync(timeout.Token).ConfigureAwait(false);
            // A non-zero exit code or any stderr text is only logged. The trimmed stdout is still
            // returned.
            if (process.ExitCode != 0 || errorText.Length > 0)
                Log.Debug($"Device script '{path}' exited with {process.ExitCode}: {errorText.Trim()}");
            return result;
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed on timeout, so child processes started by the
            // script do not outlive it.
            process.Kill(entireProcessTree: true);
            throw new TimeoutException($"Device script '{path}' did not finish within {timeoutMs} ms and was killed.");
        }
    }

    /// Removes the stored scripts that the last check no longer lists.
    public void CleanUp()
    {
        if (!Directory.Exists(_scriptsFolder)) return;
        foreach (var file in Directory.EnumerateFiles(_scriptsFolder).Where(file => !_listed.Contains(Path.GetFileName(file))))
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Warn($"Unable to delete '{file}': {e.Message}");
            }
        }
    }

    /// <summary>
    /// Compares lowercase hex of the hash with the trimmed checksum, ignoring case.
    /// </summary>
    private static bool IsChecksum(byte[] hash, string checksum) =>
        Convert.ToHexStringLower(hash).Equals(checksum.Trim(), StringComparison.OrdinalIgnoreCase);
}
