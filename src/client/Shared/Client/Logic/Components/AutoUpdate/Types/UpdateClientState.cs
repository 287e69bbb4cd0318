namespace Shared.Client.Logic.Components.AutoUpdate.Types;

/// <summary>
/// Progress of an update download: running, finished or failed.
/// </summary>
public enum UpdateClientState
{
    Downloading,
    Complete,
    Error
}
