using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface IDeviceScriptHandler
{
    /// Returns name → local path of the scripts to download; found gets name → local path of the valid stored ones.
    Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> checksums, out Dictionary<string, string>? found);
    Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> download);
    /// Runs the script once its path is known and returns its trimmed output; it is killed after the timeout.
    Task<string> RunDeviceScriptAsync(Task<string> scriptPath, string? args, int timeoutMs);
    void CleanUp();
}
