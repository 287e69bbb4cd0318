namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Reports a finished update download by file path and two flags.
/// </summary>
public delegate void FileDownloadCompleted(string filePath, bool forceUpdate, bool cachedFile);
