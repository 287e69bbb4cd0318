/*
 * Tests that answer remedies through ControllerApi.ValidateEnterPassword, either with a password
 * or with data signed by the sign-in certificate, and tests that the client reports a Controller
 * outside the pinned CA, an API version it does not support, and a full licence as distinct
 * errors. Each test signs in its own clients against the shared Collective. Where server state has
 * to differ, a test starts a separate CollectiveServer from the same config so the shared one
 * stays unchanged.
 */
using Collective;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Ssl.Exceptions;
using Xunit;

namespace Shared.Tests.Controller;

public class RemedyAnswerTests(CollectiveFixture collective) : IClassFixture<CollectiveFixture>
{
    [Fact]
    public void PasswordAnswersGetANewClaimsToken()
    {
        using var client = new ControllerClient();
        var loginData = client.Initialize(collective.ControllerUrl, collective.Server.CaFingerprint, "local", "alice", "alice-password");
        client.LoginApi.Login(loginData, new AuthenticationDisplayMessages());
        // The first value, "mfa", is also the text the certificate signs in the certificate test:
        // data signed over "other" is refused, and data signed over "mfa" is accepted.
        var remedy = new RemedyProperties("mfa", Guid.NewGuid(), "MFA");

        // The token id from before the remedy is kept so the test can check below that a correct
        // password replaces the claims token.
        var signedIn = client.TokenProvider.ClaimsToken!.Info.TokenId;
        // A wrong password returns false and reports InvalidPassword through the out error rather
        // than by throwing.
        Assert.False(client.ControllerApi.ValidateEnterPassword(new EnterPasswordInfo(remedy) { Password = "wrong" }, out var error));
        Assert.Equal(DisplayMessages.InvalidPassword, error.Message);
        Assert.True(client.ControllerApi.ValidateEnterPassword(new EnterPasswordInfo(remedy) { Password = "alice-password" }, out _));
        Assert.NotEqual(signedIn, client.TokenProvider.ClaimsToken!.Info.TokenId);
    }

    [Fact]
    public void ACertificateUsersPasswordAnswerIsSignedWithTheCertificate()
    {
        // The issuer signs alice in with her password only to obtain a VPN certificate; its base64
        // PKCS#12 becomes the second client's sign-in certificate.
        using var issuer = new ControllerClient();
        issuer.LoginApi.Login(issuer.Initialize(collective.ControllerUrl, collective.Server.CaFingerprint, "local", "alice", "alice-password"),
            new AuthenticationDisplayMessages());
        using var client = new ControllerClient();
        // The "certificate" provider from Config is initialized directly so that its
        // SecureCertificate can be set before Login.
        client.LoginApi.InitializeController(collective.ControllerUrl, collective.Server.CaFingerprint, "certificate", null, out var provider, out _, out _);
        var certificate = new SecureCertificate("alice.p12", Convert.FromBase64String(issuer.CertificateProvider.VpnCertificate));
        ((CertificateProvider)provider).SecureCertificate = certificate;
        client.LoginApi.Login(new LoginData { ControllerUrl = collective.ControllerUrl, IdentityProvider = provider }, new AuthenticationDisplayMessages());
        var remedy = new RemedyProperties("mfa", Guid.NewGuid(), "MFA");

        Assert.False(client.ControllerApi.ValidateEnterPassword(new EnterPasswordInfo(remedy) { SignedData = certificate.Sign("other") }, out var error));
        Assert.Equal(DisplayMessages.CertificateFailed, error.Message);
        Assert.True(client.ControllerApi.ValidateEnterPassword(new EnterPasswordInfo(remedy) { SignedData = certificate.Sign("mfa") }, out _));
    }

    [Fact]
    public async Task AControllerWhoseCertificateIsNotFromThePinnedCaIsRefused()
    {
        // A second server started from the same config, while the client pins the shared server's
        // CA certificate; the thrown CertificateInvalidException is expected to have its CA flag
        // set.
        await using var impostor = await CollectiveServer.StartAsync(CollectiveConfig.Parse(CollectiveFixture.Config));
        using var client = new ControllerClient();

        Assert.True(Assert.Throws<CertificateInvalidException>(() =>
            client.ControllerApi.Initialize(new(impostor.ControllerUrl), collective.Server.CaCertificate)).CA);
    }

    [Fact]
    public async Task AnUnsupportedApiVersionAndTheLicenceLimitAreShownAsSuch()
    {
        // The using block disposes the first client and its folder before the licence part starts.
        using (var client = new ControllerClient())
        {
            var loginData = client.Initialize(collective.ControllerUrl, collective.Server.CaFingerprint, "local", "alice", "alice-password");
            // Reinitializing with 2 instead of 1 is expected to make Login fail with
            // ApiIncompatibleError.
            client.ControllerApi.Reinitialize(collective.ControllerUrl, 2);
            Assert.Equal(DisplayMessages.ApiIncompatibleError,
                Assert.Throws<ErrorMessageException>(() => client.LoginApi.Login(loginData, new AuthenticationDisplayMessages())).Message);
        }

        var config = CollectiveConfig.Parse(CollectiveFixture.Config);
        // The licence limit is set to zero on a separate server, so the shared Collective still
        // admits users in the other tests.
        config.LicenseLimit = 0;
        await using var full = await CollectiveServer.StartAsync(config);
        using var refused = new ControllerClient();
        var refusedLogin = refused.Initialize(new(full.ControllerUrl), full.CaFingerprint, "local", "bob", "bob-password");
        Assert.Equal(DisplayMessages.LicenseError,
            Assert.Throws<ErrorMessageException>(() => refused.LoginApi.Login(refusedLogin, new AuthenticationDisplayMessages())).Message);
    }
}
