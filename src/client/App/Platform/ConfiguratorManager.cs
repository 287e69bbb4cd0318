/*
 * Keeps the configurator's state in memory and rewrites the whole of it as JSON after every
 * change, through Save. The controller URL, credentials, certificate name and certificate password
 * live in that state. CA certificates and admin-controlled profiles are cleared through the secure
 * storage and the settings manager instead. A chosen certificate is copied into the data folder
 * and later read back as raw bytes, then matched to the stored name by file name.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Shared.Client.App.Platform;

/// What the headless configurator set, kept in configurator.json in the data folder (mode 0600); the client
/// certificates to choose from are the PKCS#12 files in the data folder's certificates folder.
public class ConfiguratorManager : IConfiguratorManager
{
    private readonly string _file;
    private readonly string _certificatesFolder;
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;
    /// <summary>
    /// Replaced as a whole by ReloadConfiguration; every setter and Remove method changes it and
    /// then persists it through Save.
    /// </summary>
    private State _state = new();

    public ConfiguratorManager(string dataFolder, ISecureStorage secureStorage, ISettingsManager settingsManager)
    {
        _settingsManager = settingsManager;
        _file = Path.Combine(dataFolder, "configurator.json");
        _certificatesFolder = Path.Combine(dataFolder, "certificates");
        _secureStorage = secureStorage;
        // Runs last because it reads _file, which must already be set.
        ReloadConfiguration();
    }

    public Uri ControllerUrl
    {
        get => _state.ControllerUrl;
        set => Save(() => _state.ControllerUrl = value);
    }

    public string? PreferredAuthenticationCertificateName
    {
        get => _state.CertificateName;
        set => Save(() => _state.CertificateName = value);
    }

    public void ReloadConfiguration()
    {
        // A missing file, or JSON that yields null, gives an empty State. A malformed file is left
        // to ToObject.
        _state = File.Exists(_file) ? File.ReadAllText(_file).ToObject<State>() ?? new State() : new State();
    }

    public void RemoveControllerUrl() => Save(() => _state.ControllerUrl = null);

    public void RemoveProfilesControlledByAdminCollectives() => _settingsManager.ProfilesControlledByAdminCollectives = null;

    public void RemoveCredentials() => Save(() => _state.Credentials = null);

    /// <summary>
    /// Clears the CA certificate for the host by storing an empty string rather than deleting an
    /// entry.
    /// </summary>
    public void RemoveCaCert(string hostname) => _secureStorage.StoreCaCertificate(hostname, "");

    /// <summary>
    /// The name and the password are cleared in a single Save, so the file never keeps one without
    /// the other.
    /// </summary>
    public void RemoveAuthenticationCertificateName() => Save(() => (_state.CertificateName, _state.CertificatePassword) = (null, null));

    public void StoreCredentials(Credentials credentials) => Save(() => _state.Credentials = credentials);

    /// Copies the certificate into the data folder; returns its name, or null when it cannot be read.
    public string? StoreAuthenticationCert(string authenticationCertificatePath, string? authenticationCertificatePassword)
    {
        // A missing source file returns null and leaves the state untouched; errors raised by the
        // copy itself still throw.
        if (!File.Exists(authenticationCertificatePath)) return null;
        Directory.CreateDirectory(_certificatesFolder);
        var name = Path.GetFileName(authenticationCertificatePath);
        // Overwrites any certificate with the same name. Only the file name is kept, so
        // /tmp/user.p12 becomes certificates/user.p12.
        File.Copy(authenticationCertificatePath, Path.Combine(_certificatesFolder, name), true);
        // The state is saved only after the copy succeeds, so the stored name points to a file
        // that exists.
        Save(() => (_state.CertificateName, _state.CertificatePassword) = (name, authenticationCertificatePassword));
        return name;
    }

    public Credentials? GetCredentials() => _state.Credentials;

    public SecureCertificate? GetAuthenticationCert()
    {
        // Matches by file name. With no stored name, nothing matches and the method returns null.
        var certificate = GetLocalComputerCertificates().Find(c => c.Name == _state.CertificateName);
        // The PIN comes from the saved state, not from the certificate file.
        if (certificate != null) certificate.Pin = _state.CertificatePassword;
        return certificate;
    }

    public List<SecureCertificate> GetLocalComputerCertificates()
    {
        if (!Directory.Exists(_certificatesFolder)) return new List<SecureCertificate>();
        // Lists only .p12 and .pfx files, matched case-sensitively, and reads each one whole into
        // memory on every call.
        return Directory.EnumerateFiles(_certificatesFolder)
            .Where(path => path.EndsWith(".p12") || path.EndsWith(".pfx"))
            .Select(path => new SecureCertificate(Path.GetFileName(path), File.ReadAllBytes(path)))
            .ToList();
    }

    private void Save(System.Action change)
    {
        // The in-memory state changes first, so if the write below throws, memory and file
        // disagree until the next reload.
        change();
        // FileMode.Create truncates an existing file. UnixCreateMode applies only when the file is
        // newly created.
        using (var writer = new StreamWriter(_file, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
        {
            writer.Write(_state.ToJson());
        }

        // Sets 0600 again because the creation mode does not change the mode of a file that
        // already exists.
        File.SetUnixFileMode(_file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>
    /// The persisted shape, written whole with ToJson and read back with ToObject.
    /// </summary>
    private class State
    {
        public Uri? ControllerUrl { get; set; }
        public Credentials? Credentials { get; set; }
        public string? CertificateName { get; set; }
        public string? CertificatePassword { get; set; }
    }
}
