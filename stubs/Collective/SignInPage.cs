// Stand-in for the product's Controller and its Gateways, written from what the client's callers
// need; it is not a real product component. This file: the plain sign-in page of an external (Saml/Oidc)
// identity provider, and the Oidc refresh-token exchange.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace Collective;

internal sealed record OidcTokenRequest(string? RefreshToken);

/// GET /sign-in/{providerId} (query redirect_uri, state) shows a form; its POST answers 302 to redirect_uri with the
/// query token, state (Saml) or id_token, refresh_token, state (Oidc). POST /oidc/token {"refreshToken"} gives
/// {"idToken", "refreshToken"} and forgets the old refresh token.
internal sealed class SignInPage(CollectiveServer server)
{
    public const int IdentityTokenLifetimeSeconds = 300;

    /// Refresh token -> who it signs in again, at which provider; each one is used once.
    private readonly ConcurrentDictionary<string, (string Username, Guid ProviderId)> _refreshTokens = new();

    /// A browser calls these paths, so they have no Accept-header version check.
    public static bool IsBrowserPath(PathString path) =>
        path.StartsWithSegments("/sign-in", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/oidc", StringComparison.OrdinalIgnoreCase);

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/sign-in/{providerId}", ShowForm);
        app.MapPost("/sign-in/{providerId}", SignInAsync);
        app.MapPost("/oidc/token", ExchangeRefreshToken);
    }

    private IResult ShowForm(string providerId, HttpContext context)
    {
        var query = context.Request.Query;
        return Check(providerId, query["redirect_uri"], out _) ?? Page(200, "Sign in", Form(query["redirect_uri"], query["state"]));
    }

    private async Task<IResult> SignInAsync(string providerId, HttpContext context)
    {
        if (!context.Request.HasFormContentType)
        {
            return Page(415, "Unsupported Media Type", "<p>Post the sign-in form (application/x-www-form-urlencoded).</p>");
        }

        var form = await context.Request.ReadFormAsync(context.RequestAborted);
        string redirectUri = form["redirect_uri"].ToString(), state = form["state"].ToString();
        if (Check(providerId, redirectUri, out var provider) is { } refused)
        {
            return refused;
        }

        var user = server.Config.Users.FirstOrDefault(u =>
            string.Equals(u.Username, form["username"].ToString(), StringComparison.OrdinalIgnoreCase));
        if (user?.Password is null || user.Password != form["password"].ToString())
        {
            return Page(401, "Invalid username or password", Form(redirectUri, state));
        }

        var parameters = new Dictionary<string, string?>();
        if (provider.Type == IdentityProviderType.Saml)
        {
            parameters["token"] = IdentityToken(user.Username, provider.Id);
        }
        else
        {
            parameters["id_token"] = IdentityToken(user.Username, provider.Id);
            parameters["refresh_token"] = NewRefreshToken(user.Username, provider.Id);
        }

        parameters["state"] = state;
        return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, parameters));
    }

    private IResult ExchangeRefreshToken(OidcTokenRequest request)
    {
        if (string.IsNullOrEmpty(request.RefreshToken) || !_refreshTokens.TryRemove(request.RefreshToken, out var owner))
        {
            return CollectiveServer.Error(401, "Unknown or already used refresh token");
        }

        return Results.Json(new
        {
            idToken = IdentityToken(owner.Username, owner.ProviderId),
            refreshToken = NewRefreshToken(owner.Username, owner.ProviderId),
        });
    }

    /// The provider (Saml or Oidc) and a local redirect_uri; else the HTML error page.
    private IResult? Check(string providerId, string? redirectUri, out IdentityProviderConfig provider)
    {
        provider = Guid.TryParse(providerId, out var id)
            ? server.Config.IdentityProviders.FirstOrDefault(p => p.Id == id)!
            : null!;
        if (provider is null || provider.Type is not (IdentityProviderType.Saml or IdentityProviderType.Oidc))
        {
            return Page(404, "Unknown identity provider", "<p>No Saml or Oidc identity provider has this id.</p>");
        }

        // The client listens for the answer on a local callback.
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
            || uri.Host is not ("127.0.0.1" or "localhost"))
        {
            return Page(400, "Invalid redirect_uri",
                "<p>redirect_uri must be an http(s) address on 127.0.0.1 or localhost.</p>");
        }

        return null;
    }

    /// What /authentication accepts as samlResponse / idToken.
    private string IdentityToken(string username, Guid providerId)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return server.SignJwt(new JsonObject
        {
            ["sub"] = username,
            ["username"] = username,
            ["providerId"] = providerId.ToString(),
            ["iat"] = now,
            ["exp"] = now + IdentityTokenLifetimeSeconds,
        });
    }

    private string NewRefreshToken(string username, Guid providerId)
    {
        var token = Jwt.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        _refreshTokens[token] = (username, providerId);
        return token;
    }

    private static string Form(string? redirectUri, string? state) => $"""
        <form method="post">
          <p><label>Username <input name="username" autocomplete="username" autofocus></label></p>
          <p><label>Password <input name="password" type="password" autocomplete="current-password"></label></p>
          <input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(redirectUri)}">
          <input type="hidden" name="state" value="{WebUtility.HtmlEncode(state)}">
          <p><button type="submit">Sign in</button></p>
        </form>
        """;

    private static IResult Page(int status, string title, string body) => Results.Content($"""
        <!DOCTYPE html>
        <html lang="en">
        <head><meta charset="utf-8"><title>{WebUtility.HtmlEncode(title)}</title></head>
        <body>
        <h1>{WebUtility.HtmlEncode(title)}</h1>
        {body}
        </body>
        </html>
        """, "text/html; charset=utf-8", statusCode: status);
}
