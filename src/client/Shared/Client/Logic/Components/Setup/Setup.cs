using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Setup;

/// The profiles and the selected one.
public class Setup
{
    public List<Profile> Profiles { get; } = new();
    public Profile? SelectedProfile { get; set; }
    public bool Created => Profiles.Count > 0;
    public bool AreScriptsDisabled { get; set; }

    /// After the Controller's CA rotated, the profiles that knew the previous CA know the next one.
    public void MigrateProfilesCaFingerprints(string previousFingerprint, string nextFingerprint)
    {
        foreach (var profile in Profiles.Where(p => string.Equals(p.CaFingerprint, previousFingerprint, StringComparison.OrdinalIgnoreCase)))
        {
            Log.Info($"Migrating the CA fingerprint of {profile.ToLogString()}.");
            profile.CaFingerprint = nextFingerprint;
        }
    }

    public void ClearRememberMe()
    {
        foreach (var rememberMe in Profiles.Select(p => p.IdentityProvider).OfType<IRememberMe>())
        {
            rememberMe.RememberMe = false;
        }
    }
}
