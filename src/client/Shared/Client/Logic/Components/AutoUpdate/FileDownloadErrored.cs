namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Reports a failed update download with the exception that ended it.
/// </summary>
public delegate void FileDownloadErrored(Exception exception);
