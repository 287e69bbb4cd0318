using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Xunit;

namespace Shared.Tests.Controller;

public class ControllerSignInTests(CollectiveFixture collective) : IClassFixture<CollectiveFixture>
{
    private readonly AuthenticationDisplayMessages _messages = new();

    [Fact]
    public void SignInWithCredentialsStoresTheTokensAndTheVpnCertificate()
    {
        using var client = new ControllerClient();
        var loginData = client.Initialize(collective.ControllerUrl, collective.Server.CaFingerprint, "local", "alice", "alice-password");

        client.LoginApi.Login(loginData, _messages);

        Assert.Equal("alice", client.TokenProvider.ClaimsToken!.Info.Username);
        Assert.Equal(new[] { "Site A", "Site B" }, client.TokenProvider.AuthorizationData!.Tokens.Select(t => t.SiteInfo.Name));
        var storageName = ControllerCertificate.CreateCertificateStorageName(collective.ControllerUrl, client.TokenProvider.ClaimsToken.Info.DistinguishedName);
        Assert.Equal(client.CertificateProvider.VpnCertificate, client.SecureStorage.FetchClientCertificate(storageName));
        Assert.NotNull(client.CertificateProvider.VpnCertificate);
    }

    [Fact]
    public void SignInFailuresGiveTheUserTheirReason()
    {
        using var client = new ControllerClient();
        var url = collective.ControllerUrl;
        var fingerprint = collective.Server.CaFingerprint;

        var wrongPassword = client.Initialize(url, fingerprint, "local", "alice", "wrong");
        Assert.Equal(_messages.AuthenticationFailed, Assert.Throws<ErrorMessageException>(() => client.LoginApi.Login(wrongPassword, _messages)).Message);
        Assert.Null(client.TokenProvider.ClaimsToken);

        Assert.Equal(DisplayMessages.InvalidIdentityProvider,
            Assert.Throws<ErrorMessageException>(() => client.Initialize(url, fingerprint, "nobody", "alice", "alice-password")).Message);

        using var otherClient = new ControllerClient();
        Assert.Equal(DisplayMessages.InvalidCertificateError,
            Assert.Throws<ErrorMessageException>(() => otherClient.Initialize(url, new string('0', 64), "local", "alice", "alice-password")).Message);
    }

    [Fact]
    public void OnBoardingWithOtpRegistersTheDeviceWithTheRightCode()
    {
        using var client = new ControllerClient();
        var loginData = client.Initialize(collective.ControllerUrl, collective.Server.CaFingerprint, "local-otp", "bob", "bob-password");

        Assert.Throws<OnBoardingOtpException>(() => client.LoginApi.Login(loginData, _messages));
        loginData.OnBoardingOtpSeed = client.LoginApi.InitializeOnBoardingOtpSeed();
        Assert.Equal(DisplayMessages.InvalidOtp,
            Assert.Throws<ErrorMessageException>(() => client.LoginApi.LoginWithOnBoardingOtp(loginData, "000000", () => false)).Message.Split(" (")[0]);

        client.LoginApi.LoginWithOnBoardingOtp(loginData, "654321", () => false);
        Assert.Equal("bob", client.TokenProvider.ClaimsToken!.Info.Username);

        // The on-boarding cookie now lets the same device sign in without a code.
        client.LoginApi.Login(loginData, _messages);
        Assert.Equal(2, client.TokenProvider.AuthorizationData!.Tokens.Count);
    }

    [Fact]
    public void DeviceClaimsReachTheControllerWithTheAuthorization()
    {
        using var client = new ControllerClient(scriptsAllowed: true);
        var loginData = client.Initialize(collective.ControllerUrl, collective.Server.CaFingerprint, "local", "alice", "alice-password");

        client.LoginApi.Login(loginData, _messages);

        var claims = collective.Server.LastDeviceClaims["alice"];
        Assert.Equal("connector", (string?)claims["clientType"]);
        Assert.NotNull(claims["os"]);
        Assert.True((bool)claims["hostsFile"]!);
        Assert.Equal("hello world", (string?)claims["scripted"]);
    }
}
