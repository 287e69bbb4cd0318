/*
 * Turns user and Controller requests into changes of the Setup, the settings and the session
 * queue. Most operations end by raising OnSetupUpdated. Selections are queued on the
 * SessionCollection rather than applied to sessions here. A Controller's profile configuration is
 * first stored in secure storage under its collective identifier. It is applied later by
 * ApplyProfileConfigurationsFromDiskAsync, either at once or when the user agrees. The
 * Task-returning methods complete synchronously.
 */
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// Creates, selects and removes profiles, and applies the profiles an administrator configures through a Controller.
public class SetupLogic(Setup setup, SessionCollection sessionCollection, ISecureStorage secureStorage, ISettingsManager settingsManager)
{
    /// <summary>
    /// Serializes changes to the setup's profiles and selection among this class's callers; Setup
    /// itself has no locking.
    /// </summary>
    private readonly object _lock = new();

    public event System.Action? OnSetupUpdated;

    /// The setup changes: leave the profiles for the setup; autoLogin signs the next session in without asking.
    public event Action<bool>? OnSetupWillBeUpdated;

    /// The user approved this client to act for them.
    public bool HasUserApproval
    {
        get => settingsManager.HasUserApproval;
        set => settingsManager.HasUserApproval = value;
    }

    /// A first start with provisioned profiles creates them before showing the setup.
    public bool WillMigrate => !setup.Created && settingsManager.DefaultProfiles is { Count: > 0 };

    /// True once there is a profile to sign in with.
    public bool Process(Time currentTime)
    {
        if (WillMigrate)
        {
            foreach (var url in settingsManager.DefaultProfiles!)
            {
                // TryAdd only logs refused links. The added profiles are not selected here.
                TryAdd(url, out _);
            }

            OnSetupUpdated?.Invoke();
        }

        return setup.Created;
    }

    /// Adds the profile of a link and selects it; the error tells why a link is refused.
    public Task<ErrorMessage?> AddProfileAsync(string url, bool autoLogin)
    {
        // Listeners are told before the change and receive the caller's autoLogin flag.
        OnSetupWillBeUpdated?.Invoke(autoLogin);
        var added = TryAdd(url, out var error);
        // A link matching an existing profile returns that profile, which is then selected the
        // same way.
        if (added != null)
        {
            Select(added);
        }

        OnSetupUpdated?.Invoke();
        return Task.FromResult(error);
    }

    public Task SetProfileAsync(string id)
    {
        // Either the profile's own id or the id an administrator gave it selects it, and the first
        // match wins.
        var profile = setup.Profiles.Find(p => p.Id == id || p.ExtractedId == id);
        if (profile == null)
        {
            Log.Warn($"No profile '{id}'.");
            return Task.CompletedTask;
        }

        Select(profile);
        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    public Task RemoveProfileAsync(Profile profile)
    {
        lock (_lock)
        {
            Log.Info($"Removing {profile.ToLogString()}.");
            // Setup.Remove runs first, so the settings receive the selection it moved to. The
            // profile's sessions are only queued for removal.
            setup.Remove(profile);
            secureStorage.RemoveCredentials(profile.Id);
            sessionCollection.QueueSessionRemoval(profile);
            settingsManager.Profile = setup.SelectedProfile?.Id;
        }

        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    public Task ReloadProfilesForWebAsync()
    {
        lock (_lock) setup.Reload();
        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    /// Keeps what the session learned of the selected profile (its CA after a rotation, its identity provider).
    public Task RefreshSelectedProfileAsync()
    {
        lock (_lock)
        {
            if (setup.SelectedProfile != null) setup.Save(setup.SelectedProfile);
        }

        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    /// Keeps the Controller's profile configuration; true when it waits for the user to apply it.
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier identifier, bool applyProfilesDirectly)
    {
        // Nothing is stored when this collective already has profiles for exactly the configured
        // Controller URLs and every configured name exists among all profiles. Example: configured
        // a and b, with local profiles for a and b under this CA, needs nothing. A third local
        // profile for c under this CA makes the sets differ, so the configuration is stored.
        var wanted = profileSettings.Profiles.Select(p => ProfileUrl.Parse(p.Url).ControllerUrl.Url).ToHashSet();
        var present = setup.Profiles.Where(p => p.CaFingerprint == identifier.CaSha256Lower).Select(p => p.ControllerUrl.Url).ToHashSet();
        if (wanted.SetEquals(present) && profileSettings.Profiles.All(p => setup.Profiles.Any(q => q.Name == p.Name)))
        {
            return false;
        }

        // The identifier's text is host, colon, fingerprint.
        // ApplyProfileConfigurationsFromDiskAsync splits this key again.
        secureStorage.StoreProfileConfiguration(identifier.ToString(), profileSettings.ToJson());
        if (!applyProfilesDirectly)
        {
            return true;
        }

        // The call is not awaited, but it completes synchronously, so the profiles are in place
        // when this returns false.
        _ = ApplyProfileConfigurationsFromDiskAsync();
        return false;
    }

    /// Applies the stored profile configurations: their profiles are added, and an administrator's replace the
    /// other profiles of the same Controller.
    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        // Configurations are deleted as they are read, so each is applied once. With none stored,
        // no event is raised.
        var configurations = secureStorage.GetAndDeleteProfileConfigurations().ToList();
        if (configurations.Count == 0) return Task.CompletedTask;
        OnSetupWillBeUpdated?.Invoke(false);
        lock (_lock)
        {
            foreach (var (identifier, data) in configurations)
            {
                var settings = data.ToObject<ProfileSettingsContract>();
                if (settings == null) continue;
                // The fingerprint is the text after the last colon of the stored key.
                var caFingerprint = identifier.Split(':').Last();
                var configured = settings.Profiles.Select(p => (p.Name, Url: p.Url)).ToList();
                // Only an administrator's configuration removes profiles: those under the same CA
                // whose names it does not list, along with their sessions. Union adds the
                // identifier to the settings' list only once.
                if (settings.ControlledByAdmin)
                {
                    foreach (var stale in setup.Profiles.Where(p => p.CaFingerprint == caFingerprint && configured.All(c => c.Name != p.Name)).ToList())
                    {
                        setup.Remove(stale);
                        sessionCollection.QueueSessionRemoval(stale);
                    }

                    settingsManager.ProfilesControlledByAdminCollectives =
                        (settingsManager.ProfilesControlledByAdminCollectives ?? []).Union([identifier]).ToList();
                }

                // Profiles are added only for names not present yet. An existing profile with the
                // same name stays as it is, even if its link differs.
                foreach (var (name, url) in configured.Where(c => setup.Profiles.All(p => p.Name != c.Name)))
                {
                    TryAdd(url, out _, name);
                }
            }

            // The selection falls back to the first profile when it was removed above or never
            // set. It is queued either way, and a null selection is ignored by the queue.
            if (setup.SelectedProfile == null || !setup.Profiles.Contains(setup.SelectedProfile))
            {
                setup.SelectedProfile = setup.Profiles.FirstOrDefault();
            }

            settingsManager.Profile = setup.SelectedProfile?.Id;
            sessionCollection.QueueSessionSelection(setup.SelectedProfile);
        }

        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    private Profile? TryAdd(string url, out ErrorMessage? error, string? name = null)
    {
        try
        {
            var profile = ProfileUrl.Parse(url);
            // A configured name overrides the name from the link.
            profile.Name = name ?? profile.Name;
            lock (_lock)
            {
                // A profile for the same Controller and provider is returned without an error and
                // keeps its own name.
                var existing = setup.FindSame(profile);
                if (existing != null)
                {
                    error = null;
                    return existing;
                }

                setup.Save(profile);
            }

            Log.Info($"Added {profile.ToLogString()}.");
            error = null;
            return profile;
        }
        catch (FormatException e)
        {
            Log.Warn($"Refused the profile link: {e.Message}");
            error = new ErrorMessage(Resources.I18NHelper.Localize("InvalidProfileUrl"));
            return null;
        }
    }

    private void Select(Profile profile)
    {
        lock (_lock)
        {
            setup.SelectedProfile = profile;
            settingsManager.Profile = profile.Id;
        }

        // The selection is queued outside the lock, and sessions switch only when the queue is
        // drained.
        sessionCollection.QueueSessionSelection(profile);
    }
}
