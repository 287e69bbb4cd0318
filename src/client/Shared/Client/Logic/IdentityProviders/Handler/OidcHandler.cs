/*
 * Gets OpenID Connect tokens for the provider. RenewToken first tries a refresh with the stored
 * refresh token, unless switching users; otherwise it starts a browser sign-in through
 * StartCallback and SendWeblink, whose answer is stored and reported through the saved callback.
 * Store writes the tokens onto the provider, reads the username from the ID token and saves the
 * refresh token in secure storage. CreateClient adds trust in the Controller's CA when one is
 * given.
 */
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// OpenID Connect: a stored refresh token gets new tokens at once; otherwise the sign-in page opens in the browser.
/// The refresh token is kept in secure storage for the next sign-in.
public class OidcHandler(IActionCenter actionCenter, OidcProvider provider, ISecureStorage secureStorage, string? controllerCaCertificate)
    : ProviderHandler
{
    /// <summary>
    /// Kept from RenewToken so that a later browser answer, arriving through the StartCallback
    /// delegate, can report back.
    /// </summary>
    private System.Action? _onTokenReceived;

    public override bool RenewToken(System.Action onTokenReceived, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing)
    {
        _onTokenReceived = onTokenReceived;
        // true means the refresh already produced tokens; false means a browser sign-in has been
        // started instead.
        if (!switchUser && !string.IsNullOrEmpty(provider.RefreshToken) && Refresh())
        {
            return true;
        }

        Retry(switchUser, liveAppInstance);
        return false;
    }

    /// Opens the sign-in page again.
    public void Retry(bool switchUser, Guid? liveAppInstance)
    {
        // A missing RedirectUrl throws ErrorMessageException with the SAML failure message before
        // any link is sent.
        var link = StartCallback(provider.RedirectUrl ?? throw new ErrorMessageException(Resources.DisplayMessages.SamlFailed), answer =>
        {
            Store(answer["id_token"], answer["refresh_token"]);
            _onTokenReceived?.Invoke();
        });
        actionCenter.SendWeblink(link);
    }

    private bool Refresh()
    {
        try
        {
            using var client = CreateClient();
            // The path starts with a slash, so a RedirectUrl with its own path keeps only scheme,
            // host and port, and /oidc/token becomes the whole path.
            var endpoint = new Uri(new Uri(provider.RedirectUrl!), "/oidc/token");
            // Blocks on the async call; the client's 30-second timeout surfaces as
            // TaskCanceledException, caught below.
            using var response = client.PostAsJsonAsync(endpoint, new { refreshToken = provider.RefreshToken }).GetAwaiter().GetResult();
            // A refused token is deleted from storage and from the provider, so the next
            // RenewToken goes straight to the browser.
            if (!response.IsSuccessStatusCode)
            {
                Log.Info($"The stored refresh token was refused ({(int)response.StatusCode}).");
                secureStorage.RemoveOidcRefreshToken(provider.Name);
                provider.RefreshToken = null;
                return false;
            }

            var tokens = response.Content.ReadAsStringAsync().GetAwaiter().GetResult().ToObject<JsonObject>()!;
            Store((string?)tokens["idToken"], (string?)tokens["refreshToken"]);
            // Success depends on HasTokens after Store, not only on the status code.
            return provider.HasTokens;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or FormatException)
        {
            Log.Warn($"Refreshing the OIDC tokens failed: {e.Message}");
            return false;
        }
    }

    private void Store(string? idToken, string? refreshToken)
    {
        provider.IdToken = idToken;
        provider.RefreshToken = refreshToken;
        // Without a refresh token nothing is persisted and the username is left unchanged.
        if (string.IsNullOrEmpty(refreshToken)) return;
        try
        {
            var claims = TokenParser.ReadPayload(idToken ?? "");
            // Prefers the username claim and falls back to sub; a parse failure sets Username to
            // null, but the refresh token is still stored.
            provider.Username = (string?)claims["username"] ?? (string?)claims["sub"];
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        {
            provider.Username = null;
        }

        secureStorage.StoreOidcRefreshToken(provider.Name, new OidcRefreshToken { Username = provider.Username, RefreshToken = refreshToken }.ToJson());
    }

    /// The provider's TLS is trusted by the system or, as for a provider the Controller hosts, by the Controller's CA.
    private HttpClient CreateClient()
    {
        var handler = new HttpClientHandler();
        if (!string.IsNullOrEmpty(controllerCaCertificate))
        {
            var ca = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(controllerCaCertificate));
            // Accepts the system's verdict or, failing that, a certificate issued by the
            // Controller's CA even though chain validation failed.
            handler.ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None || (certificate != null && ControllerCoreApi.IsIssuedBy(certificate, ca));
        }

        // Each Refresh creates and disposes its own client and handler.
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }
}
