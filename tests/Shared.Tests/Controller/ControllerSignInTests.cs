using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Base.Types;
using Shared.Client.App.Platform;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Xunit;

namespace Shared.Tests.Controller;

/// <summary>
/// xUnit builds one CollectiveFixture for the whole class and passes it to each test, so
/// server-side state such as LastDeviceClaims is shared across these tests.
/// </summary>
public class ControllerSignInTests(CollectiveFixture collective) : IClassFixture<CollectiveFixture>
{
    /// <summary>
    /// The same instance is passed to Login and used for the expected texts, so the message
    /// compared at the end is the one the login was given.
    /// </summary>
    private readonly AuthenticationDisplayMessages _messages = new();

    [Fact]
    public void SignInFailuresGiveTheUserTheirReason()
    {
        using var client = new ControllerClient();
        var url = collective.ControllerUrl;
        var fingerprint = collective.Server.CaFingerprint;

        // No provider named "nobody" is in CollectiveFixture.Config, so InitializeController is
        // expected to throw InvalidIdentityProvider before Initialize reaches its cast to
        // CredentialProvider.
        Assert.Equal(DisplayMessages.InvalidIdentityProvider,
            Assert.Throws<ErrorMessageException>(() => client.Initialize(url, fingerprint, "nobody", "alice", "alice-password")).Message);

        // A second client with its own data folder, so the second attempt starts on separate
        // storage.
        using var otherClient = new ControllerClient();
        Assert.Equal(DisplayMessages.InvalidCertificateError,
            Assert.Throws<ErrorMessageException>(() => otherClient.Initialize(url, new string('0', 64), "local", "alice", "alice-password")).Message);
    }

    [Fact]
    public void ARefusedSignInAfterTheCaRotationGivesTheUserTheReason()
    {
        using var client = new ControllerClient();
        var loginData = client.Initialize(collective.ControllerUrl, collective.Server.CaFingerprint, "local", "alice", "wrong-password");
        using var oldKey = RSA.Create(2048);
        using var oldCa = new CertificateRequest("CN=old CA", oldKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        // This sets up a rotation: the server's real CA is stored as the next CA for the host,
        // while the line below sets the current CA to an unrelated self-signed certificate valid
        // for one day.
        client.SecureStorage.StoreNextCaCertificate(collective.ControllerUrl.Url.Host, collective.Server.CaCertificate);
        client.CertificateProvider.CaCertificate = Convert.ToBase64String(oldCa.RawData);
        // Reinitialize runs after both certificate changes; its second argument 1 is the same
        // value LogsAGateway... uses for successful uploads, while RemedyAnswerTests gets
        // ApiIncompatibleError with 2.
        client.ControllerApi.Reinitialize(collective.ControllerUrl, 1);

        // The password is wrong, and the expected message is the refused authentication's, not a
        // certificate error.
        Assert.Equal(_messages.AuthenticationFailed,
            Assert.Throws<ErrorMessageException>(() => client.LoginApi.Login(loginData, _messages)).Message);
    }

    [Fact]
    public void DeviceClaimsReachTheControllerWithTheAuthorization()
    {
        // scriptsAllowed swaps in a handler whose CanRunDeviceScripts returns true, so the
        // runScript claim is evaluated even when the tests run elevated.
        using var client = new ControllerClient(scriptsAllowed: true);
        var loginData = client.Initialize(collective.ControllerUrl, collective.Server.CaFingerprint, "local", "alice", "alice-password");

        client.LoginApi.Login(loginData, _messages);

        // Worked from Config: "hostsFile" runs fileExists on /etc/hosts, giving true, and
        // "scripted" runs hello.sh with args "world", whose script echoes "hello $1", giving
        // "hello world"; "connector" comes from ClientType.Connector in ControllerClient.
        var claims = collective.Server.LastDeviceClaims["alice"];
        Assert.Equal("connector", (string?)claims["clientType"]);
        Assert.NotNull(claims["os"]);
        Assert.True((bool)claims["hostsFile"]!);
        Assert.Equal("hello world", (string?)claims["scripted"]);
    }

    [Fact]
    public void AFailedDeviceScriptLeavesTheOtherClaims()
    {
        using var client = new ControllerClient(scriptsAllowed: true);
        List<OnDemandClaimContract> onDemandClaims =
        [
            new() { ClaimName = "hostsFile", Command = "fileExists", Parameters = new() { ["path"] = "/etc/hosts" } },
            new() { ClaimName = "missing", Command = "runScript", Parameters = new() { ["name"] = "missing.sh" } }
        ];

        // The last argument returns an empty collection for any input; the script checksum list
        // names only missing.sh.
        client.DeviceClaimsHandler.StartDeviceClaimsUpdate(onDemandClaims,
            [new DeviceScriptChecksumContract { Name = "missing.sh", Checksum = "00" }], _ => []);

        // The expectation is that the failed script drops only its own claim: "hostsFile" is still
        // in the plain token and "missing" is absent.
        var claims = client.DeviceClaimsHandler.DeviceClaimsToken.Plain;
        Assert.True((bool)claims["hostsFile"]);
        Assert.False(claims.ContainsKey("missing"));
    }

    [Fact]
    public void AManagedConfigOfCustomClaimsAloneIsKept()
    {
        using var client = new ControllerClient();
        // A second SettingsManager on the client's data folder; the write and the read below both
        // go through this one instance.
        var settings = new SettingsManager(client.DataFolder);

        // The JSON holds only one custom key, and the test expects it to come back as a device
        // claim.
        settings.ProcessManagedAppConfig("{\"department\":\"sales\"}", false);

        Assert.Equal("sales", settings.ManagedAppConfigDeviceClaims()["department"]);
    }

    [Fact]
    public void LogsAGatewayAskedForAreUploadedAgainAfterAFailedUpload()
    {
        using var client = new ControllerClient();
        var loginData = client.Initialize(collective.ControllerUrl, collective.Server.CaFingerprint, "local", "alice", "alice-password");
        client.LoginApi.Login(loginData, _messages);
        using var logic = new ControllerLogic(client.ControllerApi, client.TokenProvider, client.CertificateProvider, loginData);
        var zip = Path.Combine(client.DataFolder, "requested-logs.zip");
        File.WriteAllText(zip, "logs");
        // The request names gateway "gw-a", which is site-a's gateway in CollectiveFixture.Config,
        // and a request id that becomes the uploaded file's name.
        client.TokenProvider.SendLogs = ("gw-a", "request-9", "alice-laptop", zip);

        // The API is pointed at loopback port 1 so that the first upload is expected to fail.
        client.ControllerApi.Reinitialize(new ControllerUrl(new Uri("https://127.0.0.1:1/")), 1);
        logic.Process(new Time(0));
        client.ControllerApi.Reinitialize(collective.ControllerUrl, 1);
        // A later tick, ten seconds on, after the real URL has been restored, gives the logic the
        // chance to upload again; the assert looks for the file under the request id in the
        // server's LogsFolder.
        logic.Process(new Time(10));

        Assert.True(File.Exists(Path.Combine(collective.Server.LogsFolder, "request-9.zip")));
    }
}
