using System.IO.Compression;

namespace Shared.Debug;

public delegate object? SaveLogsDelegate(string systemTempDir);

/// Packs the log file, and what the listeners add to the folder, into a zip in the data folder.
public class LogPackageHandler(string dataFolder)
{
    /// Called with a folder whose files go into the package; the answer, when there is one, goes in as JSON.
    public event SaveLogsDelegate? OnSaveLogs;

    public string SaveLogs()
    {
        var folder = Directory.CreateTempSubdirectory("logs-").FullName;
        try
        {
            if (Log.FilePath != null && File.Exists(Log.FilePath))
            {
                using var source = new FileStream(Log.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var copy = File.Create(Path.Combine(folder, Path.GetFileName(Log.FilePath)));
                source.CopyTo(copy);
            }

            foreach (var handler in OnSaveLogs?.GetInvocationList().Cast<SaveLogsDelegate>() ?? [])
            {
                if (handler(folder) is { } extra)
                {
                    File.WriteAllText(Path.Combine(folder, $"{extra.GetType().Name}.json"), Utility.Json.Serializer.ToJson(extra, Utility.Json.Serializer.IndentedJson));
                }
            }

            var package = Path.Combine(dataFolder, $"logs-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            File.Delete(package);
            ZipFile.CreateFromDirectory(folder, package);
            Log.Info($"Logs saved to '{package}'.");
            return package;
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
