/*
 * Keeps the profiles in memory and in secure storage. Each profile is stored as JSON holding its
 * profile link plus the fields the link leaves out, and Reload rebuilds every Profile object from
 * those entries. The selected profile's id is read from the settings, but writing it back is left
 * to callers. Callers change a profile's fields and then call Save to persist them.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// The profiles, kept in secure storage as their links, and the selected one, kept in the settings.
public class Setup
{
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;

    public Setup(ISecureStorage secureStorage, ISettingsManager settingsManager)
    {
        _secureStorage = secureStorage;
        _settingsManager = settingsManager;
        Reload();
    }

    public List<Profile> Profiles { get; } = new();
    public Profile? SelectedProfile { get; set; }
    public bool Created => Profiles.Count > 0;
    public bool AreScriptsDisabled => _settingsManager.AreScriptsDisabled;

    public void Reload()
    {
        Profiles.Clear();
        foreach (var id in _secureStorage.FetchProfileIds())
        {
            try
            {
                // A null entry is skipped. An entry whose link throws FormatException is logged
                // and skipped, so one bad entry does not stop the others.
                var stored = _secureStorage.LoadProfile(id)?.ToObject<StoredProfile>();
                if (stored == null) continue;
                var profile = ProfileUrl.Parse(stored.Url);
                // Id, next CA fingerprint, extracted id and remember-me come from the stored
                // fields, and everything else from the parsed link.
                profile.Id = id;
                profile.NextCaFingerprint = stored.NextCaFingerprint;
                profile.ExtractedId = stored.ExtractedId;
                if (profile.IdentityProvider is IRememberMe rememberMe) rememberMe.RememberMe = stored.RememberMe;
                Profiles.Add(profile);
            }
            catch (FormatException e)
            {
                Log.Warn($"Stored profile '{id}' cannot be read: {e.Message}");
            }
        }

        // The stored selection wins. If it names no loaded profile, the first profile is selected,
        // or none when the list is empty.
        SelectedProfile = Profiles.Find(profile => profile.Id == _settingsManager.Profile) ?? Profiles.FirstOrDefault();
    }

    /// The stored profile for the same Controller and identity provider, if there is one.
    public Profile? FindSame(Profile profile) =>
        Profiles.Find(p => p.ControllerUrl.Url == profile.ControllerUrl.Url && p.IdentityProvider.Name == profile.IdentityProvider.Name);

    public void Save(Profile profile)
    {
        // Unknown profiles are added, and the stored entry is rewritten in full each time.
        if (!Profiles.Contains(profile)) Profiles.Add(profile);
        var stored = new StoredProfile(ProfileUrl.Create(profile), profile.NextCaFingerprint, profile.ExtractedId,
            (profile.IdentityProvider as IRememberMe)?.RememberMe ?? false);
        _secureStorage.StoreProfile(profile.Id, stored.ToJson());
    }

    public void Remove(Profile profile)
    {
        Profiles.Remove(profile);
        _secureStorage.RemoveProfile(profile.Id);
        // Removing the selected profile moves the selection to the first remaining profile, or to
        // null.
        if (SelectedProfile == profile) SelectedProfile = Profiles.FirstOrDefault();
    }

    /// After the Controller's CA rotated, the profiles that knew the previous CA know the next one.
    public void MigrateProfilesCaFingerprints(string previousFingerprint, string nextFingerprint)
    {
        // Fingerprints are compared ignoring case.
        foreach (var profile in Profiles.Where(p => string.Equals(p.CaFingerprint, previousFingerprint, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            Log.Info($"Migrating the CA fingerprint of {profile.ToLogString()}.");
            profile.CaFingerprint = nextFingerprint;
            Save(profile);
        }
    }

    public void ClearRememberMe()
    {
        foreach (var profile in Profiles.Where(p => p.IdentityProvider is IRememberMe { RememberMe: true }).ToList())
        {
            ((IRememberMe)profile.IdentityProvider).RememberMe = false;
            Save(profile);
        }
    }

    private record StoredProfile(string Url, string? NextCaFingerprint, string? ExtractedId, bool RememberMe);
}
