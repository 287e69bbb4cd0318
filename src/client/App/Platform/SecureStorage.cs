using System.Runtime.Versioning;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App.Platform;

/// Keeps the secrets in one JSON file only its owner can read: a dictionary of values by key for each kind.
[UnsupportedOSPlatform("windows")]
public class SecureStorage : ISecureStorage
{
    /// <summary>
    /// The kinds group the entries in the file: each is a top-level JSON key, holding a dictionary
    /// of values by key.
    /// </summary>
    private const string CredentialsKind = "credentials";
    private const string CaKind = "caCertificates";
    private const string NextCaKind = "nextCaCertificates";
    private const string ClientCertificateKind = "clientCertificates";
    private const string ProfileKind = "profiles";
    private const string ProfileConfigurationKind = "profileConfigurations";
    private const string OidcRefreshTokenKind = "oidcRefreshTokens";
    private const string OnBoardingCookieKind = "onBoardingCookies";
    private const UnixFileMode OwnerReadWrite = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private readonly object _lock = new();
    private readonly string _path;
    private Dictionary<string, Dictionary<string, string>> _store = new();

    public SecureStorage(string dataFolder)
    {
        _path = Path.Combine(dataFolder, "secure-storage.json");
        try
        {
            // If the file is missing or holds JSON null, the store starts empty. A read or format
            // failure also starts empty, and the next Save then replaces the file with only what
            // is stored after that.
            if (File.Exists(_path)) _store = File.ReadAllText(_path).ToObject<Dictionary<string, Dictionary<string, string>>>() ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
        {
            Log.Warn($"Unable to load secure storage '{_path}', starting empty: {e.Message}");
        }
    }

    /// Nothing reloads this file behind the client's back, so it is never raised.
    public event Action? OnReload;

    public void StoreCredentials(Credentials credentials, string profileId) => Set(CredentialsKind, profileId, credentials.ToJson());
    public Credentials? FetchCredentials(string profileId) => Get(CredentialsKind, profileId)?.ToObject<Credentials>();
    public void RemoveCredentials(string profileId) => Remove(CredentialsKind, profileId);

    public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate) => Set(CaKind, hostname, base64EncodedCaCertificate);
    public string? FetchCaCertificate(string hostname, bool useSystemStore) => Get(CaKind, hostname);
    public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate) => Set(NextCaKind, hostname, base64EncodedCaCertificate);
    public string? FetchNextCaCertificate(string hostname) => Get(NextCaKind, hostname);

    /// <summary>
    /// Moves the host's next CA into the current slot and renames the on-boarding cookies from the
    /// old prefix to the new one. Both happen under one lock with one save, so no reader sees half
    /// a migration.
    /// </summary>
    public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
    {
        lock (_lock)
        {
            // With no next CA for the host, the current CA stays as it is.
            if (Kind(NextCaKind).Remove(hostname, out var nextCa)) Kind(CaKind)[hostname] = nextCa;
            var cookies = Kind(OnBoardingCookieKind);
            // ToList takes a snapshot because the loop changes the dictionary. For example, "p1:x"
            // becomes "p2:x" with prefixes "p1:" and "p2:". A key that already had the new name is
            // overwritten.
            foreach (var key in cookies.Keys.Where(key => key.StartsWith(previousOnBoardingPrefix, StringComparison.Ordinal)).ToList())
            {
                cookies.Remove(key, out var cookie);
                cookies[nextOnBoardingPrefix + key[previousOnBoardingPrefix.Length..]] = cookie!;
            }

            // Saves even when nothing moved.
            Save();
        }
    }

    public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12) => Set(ClientCertificateKind, distinguishedName, base64EncodedPkcs12);
    public string? FetchClientCertificate(string distinguishedName) => Get(ClientCertificateKind, distinguishedName);
    public void RemoveClientCertificate(string distinguishedName) => Remove(ClientCertificateKind, distinguishedName);

    public List<string> FetchProfileIds()
    {
        // Returns a copy, so callers can iterate it while the store changes.
        lock (_lock) return Kind(ProfileKind).Keys.ToList();
    }

    public void StoreProfile(string id, string data) => Set(ProfileKind, id, data);
    public string? LoadProfile(string id) => Get(ProfileKind, id);
    public void RemoveProfile(string id) => Remove(ProfileKind, id);

    public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data) => Set(ProfileConfigurationKind, configuringCollectiveIdentifier, data);

    public IEnumerable<(string, string)> GetAndDeleteProfileConfigurations()
    {
        lock (_lock)
        {
            // Takes every configuration out in one step. When there are none it returns empty and
            // does not write the file.
            if (!_store.Remove(ProfileConfigurationKind, out var configurations)) return [];
            Save();
            return configurations.Select(pair => (pair.Key, pair.Value)).ToList();
        }
    }

    public void Wipe()
    {
        lock (_lock)
        {
            // Memory is cleared before the delete, so it is empty even if the delete throws.
            _store = new();
            File.Delete(_path);
        }
    }

    public void StoreOidcRefreshToken(string id, string data) => Set(OidcRefreshTokenKind, id, data);
    public string? FetchOidcRefreshToken(string id) => Get(OidcRefreshTokenKind, id);
    public void RemoveOidcRefreshToken(string id) => Remove(OidcRefreshTokenKind, id);

    public void StoreOnBoardingCookie(string key, string value) => Set(OnBoardingCookieKind, key, value);
    public string? FetchOnBoardingCookie(string key) => Get(OnBoardingCookieKind, key);

    private Dictionary<string, string> Kind(string kind)
    {
        // Creates the kind on first use. Callers must hold _lock.
        if (!_store.TryGetValue(kind, out var values)) _store[kind] = values = new Dictionary<string, string>();
        return values;
    }

    private string? Get(string kind, string key)
    {
        // Reads use TryGetValue rather than Kind, so a lookup never adds an empty kind to the
        // file.
        lock (_lock) return _store.TryGetValue(kind, out var values) ? values.GetValueOrDefault(key) : null;
    }

    private void Set(string kind, string key, string value)
    {
        lock (_lock)
        {
            Kind(kind)[key] = value;
            Save();
        }
    }

    private void Remove(string kind, string key)
    {
        lock (_lock)
        {
            // Writes only when an entry was actually removed.
            if (_store.TryGetValue(kind, out var values) && values.Remove(key)) Save();
        }
    }

    /// Writes the owner-only file; called under the lock.
    private void Save()
    {
        try
        {
            // The folder may not exist yet on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Create truncates an existing file. UnixCreateMode applies only when the file is
            // newly made, so a new file is owner-only from its first byte.
            using (var writer = new StreamWriter(_path, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = OwnerReadWrite }))
            {
                writer.Write(_store.ToJson());
            }

            // A file that already existed keeps its old mode under Create, so the mode is reset on
            // every save.
            File.SetUnixFileMode(_path, OwnerReadWrite);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed write is only logged. Memory keeps the change, so the file lags behind
            // until a later save succeeds.
            Log.Warn($"Unable to save secure storage '{_path}': {e.Message}");
        }
    }
}
