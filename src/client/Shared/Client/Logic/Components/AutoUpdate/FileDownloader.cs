/*
 * Downloads a file from a URL into a fixed destination directory on a background task and reports
 * the result through two events. Download takes the file name from the URL path, makes sure the
 * parent directory exists, sets the busy flag and hands off to DownloadFileAsync. Before a full
 * GET, any file of the same name is moved to a backup. The backup is deleted after success and
 * moved back after failure. The ETag of the last successful download is kept between calls. When
 * it is set, a HEAD request is made first, and if the tag matches and the file is still present,
 * the GET is skipped and completion is raised with the cached flag set. ClearCache forgets the
 * tag.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.Logic.Components.AutoUpdate;

public class FileDownloader
{
    /// <summary>
    /// One HttpClient is shared by every instance, so its default headers, including the User-Agent
    /// set in the constructor, go with every request any downloader sends.
    /// </summary>
    private static readonly HttpClient Client = new() { MaxResponseContentBufferSize = 450_000_000, Timeout = TimeSpan.FromMinutes(15) };

    private readonly string _downloadDestinationPath;
    /// <summary>
    /// Bounds only the copy of the response body to disk, separately from the client's own timeout.
    /// </summary>
    private readonly TimeSpan _timeout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Set by Download before the background task starts and cleared by DownloadFileAsync; while it
    /// is true, further Download calls do nothing.
    /// </summary>
    private bool _downloading;
    /// <summary>
    /// When set and there is no backup to restore, a failed download also tries to remove the
    /// destination directory; the non-recursive delete fails if the directory is not empty.
    /// </summary>
    protected bool UsesTemporaryDirs;
    /// <summary>
    /// ETag of the last completed download; null until then, after ClearCache, or when the server
    /// sent none, and in each of these cases the HEAD check is skipped.
    /// </summary>
    private EntityTagHeaderValue _lastETag;

    public FileDownloader(string downloadDestinationPath)
    {
        _downloadDestinationPath = downloadDestinationPath;
        // Characters outside ASCII are removed from the version string before it goes into the
        // User-Agent product token; with no current version the version part is left empty.
        string applicationVersion = ApplicationVersion.Current() is null
            ? ""
            : System.Text.RegularExpressions.Regex.Replace(ApplicationVersion.Current()?.Version, @"[^\u0000-\u007F]+", string.Empty);
        var userAgent = new ProductHeaderValue("EvsatixClient", applicationVersion);
        // Only the first instance adds the product token, since the client is static and each
        // further Add would append another one.
        if (Client.DefaultRequestHeaders.UserAgent.Count == 0) Client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(userAgent));
    }

    public event FileDownloadCompleted OnDownloadCompleted;
    public event FileDownloadErrored OnDownloadErrored;

    /// <summary>
    /// Hook for subclasses, called by Download right after it creates a missing parent directory;
    /// the base version does nothing.
    /// </summary>
    public virtual void SetFolderPermission(string path)
    {
    }

    protected virtual void DownloadFile(string url, string filePath, bool forceUpdate)
    {
        // The task is not awaited, so this returns at once and the outcome is known only through
        // the events.
        Task.Run(() => DownloadFileAsync(url, filePath, forceUpdate));
    }

    protected virtual async Task DownloadFileAsync(string url, string filePath, bool forceUpdate)
    {
        // A null path returns without raising either event.
        if (filePath is null)
        {
            return;
        }

        string previousFilePath = null;
        try
        {
            // try to avoid redownloading the same filename
            if (_lastETag is not null)
            {
                Log.Info(
                    $"We already have a file with ETag: {_lastETag}. Downloading file headers only to compare tags.");

                // Wait for head response so we can cancel this download if the ETag is the same
                using HttpResponseMessage headResponse =
                    await Client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
                // The skip needs both a matching tag and the file still on disk; the file is left
                // as is and completion is raised with cachedFile true.
                if (_lastETag.Equals(headResponse.Headers.ETag) && File.Exists(filePath))
                {
                    Log.Info($"File with same ETag already exists. Skip download but re-trigger update logic.");

                    _downloading = false;
                    OnDownloadCompleted?.Invoke(filePath, forceUpdate, true);
                    return;
                }
            }

            if (File.Exists(filePath))
            {
                Log.Info(
                    $"Same update file exists. Backing it up in case the new download fails.");
                // For a file named setup.msi the backup is setup.msi_backup; deleting first lets
                // the move replace an older backup, and File.Delete does not throw when none
                // exists.
                previousFilePath = filePath + "_backup";
                File.Delete(previousFilePath);
                File.Move(filePath, previousFilePath);
            }

            // ResponseHeadersRead lets the body be streamed to disk instead of being buffered in
            // memory first.
            using (HttpResponseMessage response =
                   await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status becomes an exception, so the catch block restores the
                    // backup and raises the error event; a 404 reads "Download failed with status
                    // code '404 NotFound'."
                    throw new Exception(
                        $"Download failed with status code '{(int)response.StatusCode} {response.StatusCode}'.");
                }

                // CreateNew fails if a file is already at filePath, which the backup step above
                // has moved out of the way.
                await using var fs = new FileStream(filePath, FileMode.CreateNew);
                // WithTimeout throws a TimeoutException if the copy has not finished within
                // _timeout.
                await response.Content.CopyToAsync(fs).WithTimeout(_timeout);
                // The tag is stored only after the whole body was copied, so a failed download
                // leaves the previous tag in place.
                _lastETag = response.Headers.ETag;
            }

            // The finished file is reopened to log its size and SHA-256 digest; the digest is
            // written as lower-case hex, two characters per byte, 64 characters in all.
            long size = new FileInfo(filePath).Length;
            await using (var fs = new FileStream(filePath, FileMode.Open))
            await using (var bs = new BufferedStream(fs))
            {
                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(bs);
                    var formatted = new StringBuilder(2 * hash.Length);
                    foreach (byte b in hash)
                    {
                        formatted.AppendFormat("{0:x2}", b);
                    }

                    Log.Info(
                        $"Download completed, file is in '{filePath}'. filesize: {size} sha256: {formatted}");
                }
            }

            // The event is raised before the backup is deleted, so an exception thrown by a
            // handler lands in the catch block, which deletes the new file and moves the backup
            // back.
            OnDownloadCompleted?.Invoke(filePath, forceUpdate, false);
            if (previousFilePath is not null)
            {
                // Download success, delete the old one
                File.Delete(previousFilePath);
            }
        }
        catch (Exception e)
        {
            _downloading = false;
            Log.Error($"Error during file download. {e}");
            try
            {
                // Removes a partial or failed file, then either moves the backup back into place
                // or removes the temporary directory; any failure here is only logged.
                File.Delete(filePath);
                if (previousFilePath is not null)
                {
                    File.Move(previousFilePath, filePath);
                }
                else if (UsesTemporaryDirs)
                {
                    Directory.Delete(_downloadDestinationPath, false);
                }
            }
            catch (Exception exception)
            {
                Log.Warn($"Failed to delete failed download in {filePath}. {exception.Message}");
            }

            // Raised only after cleanup, so the backup is already back in place when handlers run.
            OnDownloadErrored?.Invoke(e);
        }

        _downloading = false;
    }

    public void Download(string url, bool forceUpdate)
    {
        // A call made while busy is dropped; the url is not stored for later.
        if (_downloading)
        {
            Log.Warn("New url is queued while download in progress.");
            return;
        }

        string savePath = _downloadDestinationPath;
        // The parent of the destination directory is created when missing, and SetFolderPermission
        // is then called on it.
        DirectoryInfo parentDir = Directory.GetParent(savePath);
        if (parentDir is null)
        {
            Log.Error($"Failed to get parent directory for download path: {savePath}");
            _downloading = false;
            return;
        }

        if (!parentDir.Exists)
        {
            parentDir.Create();
            SetFolderPermission(parentDir.FullName);
        }

        // The name comes from the URL path without its query: a path of /files/setup.msi gives
        // setup.msi, and a path ending in a slash gives an empty name, which is rejected. new Uri
        // throws on a URL it cannot parse.
        string urlPath = new Uri(url).LocalPath;
        string fileName = Path.GetFileName(urlPath);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            Log.Error($"Download url doesn't contain a filename: '{url}'");
            _downloading = false;
            return;
        }

        savePath = Path.Combine(savePath, fileName);
        Log.Info($"Starting package download to '{savePath}' from '{url}'.");
        // Set before the background task starts, so a second Download call right after this one is
        // already refused.
        _downloading = true;
        DownloadFile(url, savePath, forceUpdate);
    }

    public void ClearCache()
    {
        // The next download then skips the HEAD comparison and always does a full GET.
        _lastETag = null;
    }
}
