/*
 * Updates the client on Linux through the base version-update flow. It creates the download folder
 * and accepts a downloaded .deb or .rpm file only if its first bytes match that package type. It
 * then remembers the file and installs it with apt-get or rpm. The pending-update setting is
 * cleared only after the installer exits with code 0.
 */
using System.Diagnostics;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.App.Platform;

/// Downloads the client package (.deb or .rpm) from the Controller's client-update URL and hands it to the OS installer.
public class LinuxVersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath)
    : VersionUpdateLogic(settingsManager, installerDownloadTempPath)
{
    /// <summary>
    /// The first bytes that a file of each package type must start with.
    /// </summary>
    private static readonly byte[] DebMagic = "!<arch>\n"u8.ToArray();
    private static readonly byte[] RpmMagic = [0xED, 0xAB, 0xEE, 0xDB];
    private string? _package;

    protected override bool OnTriggerUpdate(string url)
    {
        Directory.CreateDirectory(InstallerDownloadTempPath);
        return true;
    }

    /// Only a whole .deb or .rpm package is accepted.
    protected override bool VerifyInstaller(string filePath)
    {
        // The extension match is case-sensitive, so any other extension, ".DEB" included, is
        // rejected.
        var magic = Path.GetExtension(filePath) switch { ".deb" => DebMagic, ".rpm" => RpmMagic, _ => null };
        if (magic == null || !File.Exists(filePath)) return false;
        var head = new byte[magic.Length];
        using (var file = File.OpenRead(filePath))
        {
            // ReadExactly throws EndOfStreamException if the file is shorter than the magic bytes.
            file.ReadExactly(head);
        }

        return head.SequenceEqual(magic);
    }

    /// <summary>
    /// StartUpdating installs whatever path is stored here. Before a completed download it is null,
    /// and StartUpdating fails with an internal error.
    /// </summary>
    protected override void OnDownloadComplete(string filePath) => _package = filePath;

    public override bool StartUpdating(out ErrorMessage errorMessage)
    {
        errorMessage = null;
        if (_package == null)
        {
            errorMessage = new ErrorMessage(Client.Resources.DisplayMessages.InternalError);
            return false;
        }

        // Any package not ending in .deb is handed to rpm -U.
        var installer = Path.GetExtension(_package) == ".deb"
            ? new ProcessStartInfo("apt-get", ["install", "-y", _package])
            : new ProcessStartInfo("rpm", ["-U", _package]);
        Log.Info($"Installing '{_package}' with {installer.FileName}.");
        try
        {
            using var process = Process.Start(installer)!;
            // Waits for the installer with no time limit.
            process.WaitForExit();
            if (process.ExitCode == 0)
            {
                SettingsManager.HasPendingVersionUpdate = false;
                return true;
            }

            // A non-zero exit leaves HasPendingVersionUpdate set and reports the exit code.
            errorMessage = new ErrorMessage($"{installer.FileName} exited with {process.ExitCode}.");
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            errorMessage = new ErrorMessage(e.Message);
        }

        return false;
    }
}
