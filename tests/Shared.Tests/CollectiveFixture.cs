using Collective;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.App.Platform;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Xunit;

namespace Shared.Tests;

/// The stand-in Collective on 127.0.0.1 and a data folder; each test builds the client's parts as the program joins them.
public sealed class CollectiveFixture : IAsyncLifetime
{
    /// <summary>
    /// Both users, the provider kinds and the sites come from this text. Tests that start a second
    /// server parse the same text, so that server has the same users and providers. Only alice has
    /// pushApproved, and the push on-boarding test relies on that. hello.sh echoes "hello $1", so
    /// with args "world" the scripted claim reads "hello world".
    /// </summary>
    public const string Config = """
        {
          "users": [
            { "username": "alice", "password": "alice-password", "otp": "123456", "pushApproved": true },
            { "username": "bob", "password": "bob-password", "otp": "654321" }
          ],
          "identityProviders": [
            { "name": "local", "type": "Credentials" },
            { "name": "local-otp", "type": "Credentials", "onBoardingOtp": true },
            { "name": "push", "type": "Credentials", "onBoardingOtp": true, "onBoardingOtpType": "Push" },
            { "name": "saml", "type": "Saml" },
            { "name": "oidc", "type": "Oidc" },
            { "name": "certificate", "type": "Certificate" }
          ],
          "sites": [
            { "id": "site-a", "name": "Site A", "routes": [ "10.1.0.0/16" ], "gateways": [ { "name": "gw-a" } ], "policyNames": [ "Policy A" ] },
            { "id": "site-b", "name": "Site B", "routes": [ "10.2.0.0/16" ], "gateways": [ { "name": "gw-b" } ], "policyNames": [ "Policy B" ] }
          ],
          "onDemandClaims": [
            { "claimName": "hostsFile", "command": "fileExists", "parameters": { "path": "/etc/hosts" } },
            { "claimName": "scripted", "command": "runScript", "parameters": { "name": "hello.sh", "args": "world" } }
          ],
          "deviceScripts": [ { "name": "hello.sh", "content": "#!/bin/sh\necho hello $1\n" } ]
        }
        """;

    /// <summary>
    /// Set in InitializeAsync. xUnit runs that before any test of the class uses the fixture.
    /// </summary>
    public CollectiveServer Server { get; private set; } = null!;

    /// <summary>
    /// Through IClassFixture one server serves every test of a class. A test that changes its
    /// config must put it back.
    /// </summary>
    public async Task InitializeAsync() => Server = await CollectiveServer.StartAsync(CollectiveConfig.Parse(Config));

    public async Task DisposeAsync() => await Server.DisposeAsync();

    /// <summary>
    /// A new ControllerUrl on each read.
    /// </summary>
    public ControllerUrl ControllerUrl => new(Server.ControllerUrl);

    /// The profile link a user is given for this Collective.
    public string ProfileUrl(string name = "office", string provider = "local") =>
        $"{Server.ControllerUrl}?fingerprint={Server.CaFingerprint}&provider={provider}&name={name}";
}

/// The client's Controller parts of one session, built on a fresh data folder.
public sealed class ControllerClient : IDisposable
{
    public ControllerClient(bool scriptsAllowed = false)
    {
        // Property initializers run before this body, so DataFolder and TokenProvider already hold
        // values here.
        SecureStorage = new SecureStorage(DataFolder);
        var settings = new SettingsManager(DataFolder);
        Setup = new Setup(SecureStorage, settings);
        var appConfiguration = new AppConfiguration(settings, SecureStorage, new NullPlatformTools(),
            new SystemInformationProvider(DataFolder), new OnDemandClaimProvider(), new DeviceScriptHandler(settings.ScriptsPath!));
        // Built before the claims handler and ControllerApi, which both take it.
        CertificateProvider = new CertificateProvider(SecureStorage, TokenProvider);
        DeviceClaimsHandler = scriptsAllowed
            ? new ScriptsAllowedDeviceClaimsHandler(Setup, appConfiguration)
            : new DeviceClaimsHandler(Setup, appConfiguration, ClientType.Connector);
        ControllerApi = new ControllerApi(SecureStorage, appConfiguration.SystemInformationProvider, CertificateProvider,
            TokenProvider, Setup, DeviceClaimsHandler, new OverrideSrcIpProvider(), 10);
        LoginApi = new ControllerLoginApi(ControllerApi, CertificateProvider, SecureStorage, TokenProvider, false);
    }

    public string DataFolder { get; } = Directory.CreateTempSubdirectory("shared-tests-").FullName;
    public SecureStorage SecureStorage { get; }
    public Setup Setup { get; }
    public TokenProvider TokenProvider { get; } = new();
    public CertificateProvider CertificateProvider { get; }
    public DeviceClaimsHandler DeviceClaimsHandler { get; }
    public ControllerApi ControllerApi { get; }
    public ControllerLoginApi LoginApi { get; }

    /// InitializeController as a session does with its profile, then the provider's login data.
    public LoginData Initialize(ControllerUrl url, string caFingerprint, string providerName, string username, string password)
    {
        // Failures here surface as ErrorMessageException, which the sign-in tests expect. The
        // provider named must be a CredentialProvider, or the cast on the next line throws.
        LoginApi.InitializeController(url, caFingerprint, providerName, null, out var provider, out _, out _);
        ((CredentialProvider)provider).Credentials = new Credentials { Username = username, Password = password };
        return new LoginData { ControllerUrl = url, IdentityProvider = provider };
    }

    public void Dispose() => DeleteFolder(DataFolder);

    /// Removes a test's data folder; a log line written meanwhile may keep it.
    public static void DeleteFolder(string folder)
    {
        // Only IOException is caught; any other failure still fails the test.
        try
        {
            Directory.Delete(folder, true);
        }
        catch (IOException)
        {
            // The temporary folder stays.
        }
    }

    /// Waits (ticking, where given) until an action of the given kind waits for the user.
    public static T Pending<T>(Func<List<Shared.Client.Logic.Components.Ui.Interfaces.IAction>> actions, System.Action? tick = null) where T : class
    {
        // Captured by the lambda. It is non-null on return, because Eventually returns only once
        // the condition holds and otherwise fails the test.
        T? action = null;
        Eventually(() => (action = actions().OfType<T>().FirstOrDefault()) != null, tick);
        return action!;
    }

    /// Waits until the condition holds, as the logic thread would find it on a later tick.
    public static void Eventually(Func<bool> condition, System.Action? tick = null)
    {
        // Each round ticks first and then checks. So the condition is seen at least once, even
        // when the deadline has already passed. Polling is every 20 ms for up to 30 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            tick?.Invoke();
            if (condition()) return;
            Assert.True(DateTime.UtcNow < deadline, "The condition did not come true in time.");
            Thread.Sleep(20);
        }
    }

    /// The program refuses scripts to an elevated process, and tests run as root in CI.
    private sealed class ScriptsAllowedDeviceClaimsHandler(Setup setup, AppConfiguration configuration)
        : DeviceClaimsHandler(setup, configuration, ClientType.Connector)
    {
        /// <summary>
        /// Lets the runScript claims run whatever the process's privileges.
        /// </summary>
        protected override bool CanRunDeviceScripts() => true;
    }
}
