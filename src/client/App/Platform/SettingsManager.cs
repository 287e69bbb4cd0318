/*
 * Stores all settings as one JSON object in settings.json under the data folder. Each property
 * reads and writes its own key by name. A getter deserializes on every call and returns the type's
 * default when the key is absent or invalid. A setter updates the in-memory object and rewrites
 * the whole file. A single lock guards the object and the file. An unreadable file at startup
 * leaves an empty object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App.Platform;

/// Keeps the settings in one JSON file, each under the name the interface gives it; a missing one is its default.
public class SettingsManager : ISettingsManager
{
    private readonly object _lock = new();
    private readonly string _path;
    /// <summary>
    /// The whole settings document, kept in memory as the source for every getter.
    /// </summary>
    private JsonObject _values = new();

    public SettingsManager(string dataFolder)
    {
        _path = Path.Combine(dataFolder, "settings.json");
        ScriptsPath = Path.Combine(dataFolder, "scripts");
        try
        {
            // A file whose root is not a JSON object is treated as empty.
            if (File.Exists(_path)) _values = JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? new JsonObject();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn($"Unable to load settings '{_path}', using defaults: {e.Message}");
        }

        // Read once here. Later changes to the file or to the key do not update this property,
        // though Wipe resets it.
        TimeoutSettings = Get<TimeoutSettings>(nameof(TimeoutSettings)) ?? new TimeoutSettings();
    }

    public TimeoutSettings TimeoutSettings { get; private set; }
    public string? ScriptsPath { get; }

    /// <summary>
    /// Missing keys read as false for bools and null for reference types.
    /// </summary>
    public bool AutoStart { get => Get<bool>(nameof(AutoStart)); set => Set(nameof(AutoStart), value); }
    public bool AutoSaml { get => Get<bool>(nameof(AutoSaml)); set => Set(nameof(AutoSaml), value); }
    public bool HasPendingVersionUpdate { get => Get<bool>(nameof(HasPendingVersionUpdate)); set => Set(nameof(HasPendingVersionUpdate), value); }
    public bool HasUserApproval { get => Get<bool>(nameof(HasUserApproval)); set => Set(nameof(HasUserApproval), value); }
    public List<string>? DefaultProfiles { get => Get<List<string>>(nameof(DefaultProfiles)); set => Set(nameof(DefaultProfiles), value); }
    public bool KeepCredentials { get => Get<bool>(nameof(KeepCredentials)); set => Set(nameof(KeepCredentials), value); }
    public bool PinCaching { get => Get<bool>(nameof(PinCaching)); set => Set(nameof(PinCaching), value); }
    public string? ManagedAppConfig { get => Get<string>(nameof(ManagedAppConfig)); set => Set(nameof(ManagedAppConfig), value); }

    public UiControllerSettingsContract? UiControllerSettings
    {
        get => Get<UiControllerSettingsContract>(nameof(UiControllerSettings));
        set => Set(nameof(UiControllerSettings), value);
    }

    public bool NoIntroMessage { get => Get<bool>(nameof(NoIntroMessage)); set => Set(nameof(NoIntroMessage), value); }
    public string? Profile { get => Get<string>(nameof(Profile)); set => Set(nameof(Profile), value); }

    /// The socket of the VPN driver service to use; none means the built-in proxy driver.
    public string? VpnDriverSocket => Get<string>(nameof(VpnDriverSocket));
    public Uri? ControllerUrl { get => Get<Uri>(nameof(ControllerUrl)); set => Set(nameof(ControllerUrl), value); }

    public IReadOnlyList<string>? ProfilesControlledByAdminCollectives
    {
        get => Get<List<string>>(nameof(ProfilesControlledByAdminCollectives));
        set => Set(nameof(ProfilesControlledByAdminCollectives), value);
    }

    /// <summary>
    /// Clears memory and deletes the file under the lock, so a Set running at the same time cannot
    /// rewrite the old values.
    /// </summary>
    public void Wipe()
    {
        lock (_lock)
        {
            _values = new JsonObject();
            TimeoutSettings = new TimeoutSettings();
            File.Delete(_path);
        }
    }

    private T? Get<T>(string name)
    {
        lock (_lock)
        {
            try
            {
                // A key set to null has no node and reads as the default.
                return _values[name] is { } node ? node.Deserialize<T>(Serializer.DefaultJson) : default;
            }
            catch (JsonException e)
            {
                // An invalid stored value is logged and read as the default, without being
                // removed.
                Log.Warn($"Setting '{name}' is invalid, using its default: {e.Message}");
                return default;
            }
        }
    }

    private void Set<T>(string name, T value)
    {
        lock (_lock)
        {
            // The in-memory value changes even if saving fails, so it stays in effect until the
            // process ends.
            _values[name] = JsonSerializer.SerializeToNode(value, Serializer.DefaultJson);
            try
            {
                // The data folder is created before every write, in case it was removed.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, _values.ToJsonString(Serializer.IndentedJson));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Warn($"Unable to save settings '{_path}': {e.Message}");
            }
        }
    }
}
