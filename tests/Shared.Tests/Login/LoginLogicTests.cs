/*
 * Tests that drive the client's sign-in logic through a LoginSession on the shared Collective,
 * with one identity provider each. Each test waits for the action the user would answer (a
 * credentials form, a certificate picker, an external link or an OTP prompt), fills it in, submits
 * it and ticks until sign-in completes. It then checks the claims token or what was kept in
 * SecureStorage. Some tests start a fresh logic on the same session to see what a second sign-in
 * reuses.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Xunit;

namespace Shared.Tests.Login;

public class LoginLogicTests(CollectiveFixture collective) : IClassFixture<CollectiveFixture>
{
    [Fact]
    public void RememberedCredentialsSignInWithoutAsking()
    {
        using var session = new LoginSession(collective, new CredentialProvider { Name = "local" });

        var form = session.Pending<AuthenticationLoginAction>();
        (form.Username, form.Password, form.RememberMe) = ("alice", "alice-password", true);
        form.SubmitInput();
        session.UntilSignedIn();
        Assert.Equal("alice", session.Client.TokenProvider.ClaimsToken!.Info.Username);

        // CleanUp drops the claims token, and the new logic with autoLogin is expected to sign in
        // from the remembered credentials with no consumer action pending.
        session.Client.TokenProvider.CleanUp();
        session.NewLogic(autoLogin: true);
        session.UntilSignedIn();
        Assert.Empty(session.ActionCenter.GetPendingConsumerActions());
        Assert.NotNull(session.Client.TokenProvider.ClaimsToken);
    }

    [Fact]
    public void TheKeepMeSignedInPolicyDisabledKeepsNoCredentials()
    {
        // This changes a client setting on the shared server, so the finally block resets it to
        // null and the other tests in the class get the default again.
        collective.Server.Config.ClientSettings = new System.Text.Json.Nodes.JsonObject { ["keepMeSignedIn"] = "Disabled" };
        try
        {
            using var session = new LoginSession(collective, new CredentialProvider { Name = "local" });
            var form = session.Pending<AuthenticationLoginAction>();
            (form.Username, form.Password, form.RememberMe) = ("alice", "alice-password", true);
            form.SubmitInput();
            session.UntilSignedIn();
            // RememberMe was ticked, yet no credentials are expected under the profile id.
            Assert.Null(session.Client.SecureStorage.FetchCredentials(session.Profile.Id));
        }
        finally
        {
            collective.Server.Config.ClientSettings = null;
        }
    }

    [Fact]
    public void AControllerRefusingTheStoredCaShowsTheErrorOnceAnAnswerUntilItIsAccepted()
    {
        using var session = new LoginSession(collective, new CredentialProvider { Name = "local" });
        using var otherCa = RSA.Create(2048);
        var other = new CertificateRequest("CN=Other CA", otherCa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        session.Client.SecureStorage.StoreCaCertificate("127.0.0.1", Convert.ToBase64String(other.RawData));

        var form = session.Pending<AuthenticationLoginAction>();
        // The form shows the certificate error even before the user has submitted anything.
        Assert.Equal(DisplayMessages.InvalidCertificateError, form.ErrorMessage.Message);
        (form.Username, form.Password) = ("alice", "alice-password");
        form.SubmitInput();
        ControllerClient.Eventually(() => session.ActionCenter.GetPendingConsumerActions().OfType<AuthenticationLoginAction>()
            .Any(again => !again.Authenticating && again.ErrorMessage != null), () => session.Tick());

        // Counting updates over two further ticks checks that the error is raised once per answer
        // and not again on every tick.
        var tries = 0;
        session.ActionCenter.OnPendingConsumerActionsUpdated += () => tries++;
        session.Tick();
        session.Tick();
        Assert.Equal(0, tries);

        // Once the server's real CA is stored, the next submitted answer signs in.
        session.Client.SecureStorage.StoreCaCertificate("127.0.0.1", collective.Server.CaCertificate);
        form = session.Pending<AuthenticationLoginAction>();
        (form.Username, form.Password) = ("alice", "alice-password");
        form.SubmitInput();
        session.UntilSignedIn();
    }

    [Fact]
    public void CertificateSignInAsksForThePin()
    {
        using var issuer = new ControllerClient();
        issuer.LoginApi.Login(issuer.Initialize(collective.ControllerUrl, collective.Server.CaFingerprint, "local", "alice", "alice-password"),
            new AuthenticationDisplayMessages());
        using var session = new LoginSession(collective, new CertificateProvider { Name = "certificate" });
        var certificates = Directory.CreateDirectory(Path.Combine(session.Client.DataFolder, "certificates")).FullName;
        // Exportable lets Export write the private key out again, this time under the password
        // "1234", which is the PIN entered later.
        var issued = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(issuer.CertificateProvider.VpnCertificate), null, X509KeyStorageFlags.Exportable);
        File.WriteAllBytes(Path.Combine(certificates, "alice.p12"), issued.Export(X509ContentType.Pkcs12, "1234"));

        var form = session.Pending<CertificateLoginAction>();
        // The picker lists the files in the data folder's certificates directory by file name, and
        // Thumbprint selects one by that name.
        Assert.Equal(new[] { "alice.p12" }, form.Certificates);
        form.Thumbprint = "alice.p12";
        form.SubmitInput();
        // The first submit carries no PIN; the test waits until the form asks for one.
        ControllerClient.Eventually(() => form.PinRequired, () => session.Tick());

        form.Pin = "1234";
        form.SubmitInput();
        session.UntilSignedIn();
        Assert.Equal("alice", session.Client.TokenProvider.ClaimsToken!.Info.Username);
    }

    [Fact]
    public void ACertificateNotFromTheControllersCaIsRefusedAsSuch()
    {
        using var session = new LoginSession(collective, new CertificateProvider { Name = "certificate" });
        using var key = RSA.Create(2048);
        using var selfSigned = new CertificateRequest("CN=alice", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var certificates = Directory.CreateDirectory(Path.Combine(session.Client.DataFolder, "certificates")).FullName;
        // A self-signed certificate that no Controller CA issued; the test expects
        // CertificateFailed rather than a PIN prompt.
        File.WriteAllBytes(Path.Combine(certificates, "self.p12"), selfSigned.Export(X509ContentType.Pkcs12));

        var form = session.Pending<CertificateLoginAction>();
        form.Thumbprint = "self.p12";
        form.SubmitInput();
        ControllerClient.Eventually(() => form.ErrorMessage != null, () => session.Tick());
        Assert.Equal(DisplayMessages.CertificateFailed, form.ErrorMessage.Message);
    }

    [Fact]
    public async Task OidcSignInKeepsTheRefreshTokenForTheNextSignIn()
    {
        using var session = new LoginSession(collective, new OidcProvider { Name = "oidc" });

        var form = session.Pending<ExternalLoginAction>();
        form.SubmitInput();
        ControllerClient.Eventually(() => session.Links.Count == 1, () => session.Tick());
        await LoginSession.SignInAtProviderAsync(session.Links[0], "alice", "alice-password");
        session.UntilSignedIn();
        Assert.Contains("alice", session.Client.SecureStorage.FetchOidcRefreshToken("oidc"));

        // With the claims token cleared and the provider's token discarded, a second sign-in
        // without autoLogin is expected to succeed with no new link, since Links still holds only
        // one entry, so the refresh token kept under "oidc" is what signs it in.
        session.Client.TokenProvider.CleanUp();
        session.Profile.IdentityProvider.DiscardToken(false);
        session.NewLogic(autoLogin: false);
        session.Pending<ExternalLoginAction>().SubmitInput();
        session.UntilSignedIn();
        Assert.Single(session.Links);
        Assert.Equal("alice", session.Client.TokenProvider.ClaimsToken!.Info.Username);
    }

    [Fact]
    public void OnBoardingWithAnApprovedPushRegistersTheDevice()
    {
        // The "push" provider requires an onboarding OTP of type Push, and alice has pushApproved
        // set in Config, so submitting the OTP prompt without a code is expected to complete
        // sign-in.
        using var session = new LoginSession(collective, new CredentialProvider { Name = "push" });
        var form = session.Pending<AuthenticationLoginAction>();
        (form.Username, form.Password) = ("alice", "alice-password");
        form.SubmitInput();

        var otp = session.Pending<OtpLoginAction>();
        Assert.True(otp.Push);
        otp.SubmitInput();
        session.UntilSignedIn();
        Assert.Equal("alice", session.Client.TokenProvider.ClaimsToken!.Info.Username);
    }
}
