/*
 * Base class that joins a FileDownloader to a platform-specific install step. TriggerVersionUpdate
 * runs the trigger hook, reports Downloading and starts the download. When the download completes,
 * the file is verified and prepared. Then the pending flag is written to settings, and either a
 * Complete result carrying StartUpdating goes to listeners or, for a forced update, StartUpdating
 * runs at once. A failed verification, preparation, forced start or download is reported as an
 * Error result. Subclasses supply StartUpdating and may override the three hooks.
 */
using System;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate;

public abstract class VersionUpdateLogic : IVersionUpdateLogic
{
    protected readonly ISettingsManager SettingsManager;
    protected readonly string InstallerDownloadTempPath;
    private readonly FileDownloader _fileDownloader;

    /// <summary>
    /// Builds a downloader on the same temp path, which is what lets cached-file paths be rebuilt
    /// from InstallerDownloadTempPath.
    /// </summary>
    protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath) : this(
        settingsManager, installerDownloadTempPath, new FileDownloader(installerDownloadTempPath))
    {
    }

    protected VersionUpdateLogic(
        ISettingsManager settingsManager,
        string installerDownloadTempPath,
        FileDownloader fileDownloader
    )
    {
        InstallerDownloadTempPath = installerDownloadTempPath;
        SettingsManager = settingsManager;
        _fileDownloader = fileDownloader;
        // The handlers are invoked from the downloader's background task, not from the thread that
        // called TriggerVersionUpdate.
        _fileDownloader.OnDownloadCompleted += HandleOnDownloadCompleted;
        _fileDownloader.OnDownloadErrored += HandleOnDownloadError;
    }

    public event UpdateStateChangedDelegate UpdateStateChanged;


    public bool TriggerVersionUpdate(string url, bool forceUpdate)
    {
        OnTriggerUpdate(url);
        UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Downloading));
        _fileDownloader.Download(url, forceUpdate);
        // Returns true even when the downloader drops the request because a download is already
        // running.
        return true;
    }

    private void HandleOnDownloadCompleted(string filePath, bool forceUpdate, bool cachedFile)
    {
        // For a cached file, the path is rebuilt from the temp path plus the file name, so a file
        // reported as setup.msi is looked up as InstallerDownloadTempPath/setup.msi.
        string actualFilePath = cachedFile ? Path.Combine(InstallerDownloadTempPath, Path.GetFileName(filePath)) : filePath;
        if (!VerifyInstaller(actualFilePath))
        {
            Log.Warn($"Installer was downloaded but not verified");
            try
            {
                // An unverified installer is deleted; a missing directory is ignored, but other
                // delete errors are not caught here.
                File.Delete(actualFilePath);
            }
            catch (DirectoryNotFoundException)
            {
            }

            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
            return;
        }

        Log.Info($"Package download finished to '{actualFilePath}'");

        try
        {
            // Failures in the subclass preparation step end as an Error result, and the pending
            // flag is not set.
            OnDownloadComplete(actualFilePath);
        }
        catch (Exception e)
        {
            Log.Error($"Preparing the downloaded installer failed. {e.Message}");
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
            return;
        }

        // Persisted before any start attempt, so HasPendingVersionUpdate reports true even if the
        // forced start below fails.
        SettingsManager.HasPendingVersionUpdate = true;
        if (!forceUpdate)
        {
            // Without force, listeners get a Complete result with StartUpdating as the action and
            // no link, so the start is left to them.
            UpdateStateChanged?.Invoke(new UpdateClientResult(StartUpdating, null));
            return;
        }

        if (!StartUpdating(out ErrorMessage errorMessage))
        {
            // Falls back to a generic message when StartUpdating gives no error message.
            Log.Error(errorMessage?.Message ?? "Automatic software upgrade failed.");
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
        }
    }

    /// <summary>
    /// Called at the start of TriggerVersionUpdate; its result does not affect whether the download
    /// starts.
    /// </summary>
    protected virtual bool OnTriggerUpdate(string url) => true;

    /// <summary>
    /// Preparation step for the verified installer; an exception thrown here is reported as an
    /// Error state.
    /// </summary>
    protected virtual void OnDownloadComplete(string filePath)
    {
    }

    /// <summary>
    /// Returning false makes the completion handler delete the file and report Error.
    /// </summary>
    protected virtual bool VerifyInstaller(string filePath) => true;

    private void HandleOnDownloadError(Exception exception)
    {
        // Listeners receive only the Error state; the exception itself has already been logged by
        // the downloader.
        UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
    }

    public abstract bool StartUpdating(out ErrorMessage errorMessage);

    public bool HasPendingVersionUpdate() => SettingsManager.HasPendingVersionUpdate;
}
