// Stand-in for the product's Controller and its Gateways, written from what the client's callers
// need; it is not a real product component. This file: the Controller's HTTP calls, as the client uses them.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Collective;

internal sealed record AuthenticationRequest(string? ProviderName, string? DeviceId, string? Username,
    string? Password, string? SamlResponse, string? IdToken, string? SignedData, string? Certificate,
    string? OnBoardingCookie, string? Otp, string? State, int? Timeout);

internal sealed record AuthorizationRequest(string? DeviceClaimsToken);

internal sealed record ScriptsRequest(List<string>? Names);

internal sealed record RemedyRequest(Guid? ProviderId, string? ClaimSuffix, string? Otp, string? State,
    string? Password, string? SamlToken, string? SignedData);

internal sealed record PublicKeyRequest(string? PublicKey);

internal sealed record OtpSeed(OtpType Type, string? Message, bool SendPassword, int Timeout, string? State);

internal sealed class ControllerApi(CollectiveServer server)
{
    private const string ClaimsItem = "collective.claimsToken";
    private const string InvalidCredentials = "Invalid username or password";
    private const string InvalidOtp = "Invalid one-time password";
    private const string OtpMessage = "Enter the code from your authenticator";

    private static readonly object RequiresClaimsToken = new();

    private readonly Lock _lock = new();
    private readonly Dictionary<(string Username, string DeviceId), string> _onBoardingCookies = [];
    private readonly Dictionary<string, int> _allocatedHosts = []; // username -> N of 100.64.0.N; one licence each

    private CollectiveConfig Config => server.Config;

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/certificate-authority", () => Results.Json(new { certificate = server.CaCertificate }));
        app.MapGet("/identity-providers/name/{name}", (string name) => ProviderObject(
            Config.IdentityProviders.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))));
        app.MapGet("/identity-providers/id/{id:guid}", (Guid id) => ProviderObject(
            Config.IdentityProviders.FirstOrDefault(p => p.Id == id)));
        app.MapPost("/authentication", Authenticate);
        app.MapPost("/authentication/otp/initialize", InitializeOtp);
        app.MapPost("/authentication/otp", VerifyOtp);

        var bearer = app.MapGroup("").WithMetadata(RequiresClaimsToken);
        bearer.MapGet("/certificate-authority/next", () => server.Authority.NextCa is { } next
            ? Results.Json(new { certificate = Convert.ToBase64String(next.RawData) })
            : CollectiveServer.Error(404, "No next certificate authority"));
        bearer.MapPost("/authorization", Authorize);
        bearer.MapPost("/claims-token/refresh", (HttpContext context) =>
            Results.Json(new { claimsToken = server.SignJwt(Restamp(ClaimsToken(context), Config.ClaimsTokenLifetimeSeconds)) }));
        bearer.MapPost("/device-scripts/download", DownloadScripts);
        bearer.MapPost("/remedy/otp/initialize", InitializeRemedyOtp);
        bearer.MapPost("/remedy/otp", RemedyOtp);
        bearer.MapPost("/remedy/password", RemedyPassword);
        bearer.MapPost("/logs/{id}", UploadLogs);
        bearer.MapPost("/certificate", IssueCertificate);
    }

    /// Middleware: the calls of the bearer group need a claims token this server signed and that has not expired.
    public async Task CheckClaimsToken(HttpContext context, RequestDelegate next)
    {
        if (context.GetEndpoint()?.Metadata.Contains(RequiresClaimsToken) == true)
        {
            if (BearerPayload(context) is not { } payload)
            {
                await CollectiveServer.Error(401, "Missing, invalid or expired claims token").ExecuteAsync(context);
                return;
            }

            context.Items[ClaimsItem] = payload;
        }

        await next(context);
    }

    private IResult Authenticate(AuthenticationRequest request, HttpContext context)
    {
        if (Admit(request, null, true, out var provider, out var username, out var user) is { } refused)
        {
            return refused;
        }

        var cookie = provider.OnBoardingOtp ? request.OnBoardingCookie : null;
        if (provider.OnBoardingOtp && !HasOnBoardingCookie(username, request.DeviceId!, cookie))
        {
            return Results.Json(new
            {
                otpRequired = true, otpMessage = OtpMessage, username,
                message = "This device must be on-boarded with a one-time password",
            }, statusCode: StatusCodes.Status412PreconditionFailed);
        }

        // A current claims token of the same user keeps its remedies.
        var current = BearerPayload(context);
        var remedies = Jwt.Text(current?["username"]) == username ? current?["claims"]?["remedies"] as JsonObject : null;
        return AuthenticationData(provider, request.DeviceId!, request.Certificate, username, user, cookie, remedies);
    }

    private IResult InitializeOtp(AuthenticationRequest request)
    {
        if (Admit(request, "Login", false, out var provider, out _, out _) is { } refused)
        {
            return refused;
        }

        return Results.Json(Seed(provider.OnBoardingOtpType, OtpMessage));
    }

    private IResult VerifyOtp(AuthenticationRequest request)
    {
        if (Admit(request, "Login", false, out var provider, out var username, out var user) is { } refused)
        {
            return refused;
        }

        if (!OtpAccepted(provider.OnBoardingOtpType, user, request.Otp))
        {
            return CollectiveServer.Error(401, InvalidOtp, "Otp");
        }

        var cookie = RandomToken();
        lock (_lock)
        {
            _onBoardingCookies[(username, request.DeviceId!)] = cookie;
        }

        return AuthenticationData(provider, request.DeviceId!, request.Certificate, username, user, cookie, null);
    }

    private IResult Authorize(AuthorizationRequest request, HttpContext context)
    {
        var token = ClaimsToken(context);
        var username = Jwt.Text(token["username"]) ?? "";
        if (Jwt.DecodeUnverified(request.DeviceClaimsToken)?["claims"] is not JsonObject deviceClaims)
        {
            return CollectiveServer.Error(400, "deviceClaimsToken is not a JWT with a \"claims\" object");
        }

        int host;
        lock (_lock)
        {
            if (!_allocatedHosts.TryGetValue(username, out host))
            {
                if (_allocatedHosts.Count >= Config.LicenseLimit)
                {
                    return CollectiveServer.Error(StatusCodes.Status402PaymentRequired, "License limit reached");
                }

                host = _allocatedHosts.Count + 2; // 100.64.0.1 is left for the Gateway side
                _allocatedHosts[username] = host;
            }
        }

        server.RecordDeviceClaims(username, deviceClaims.DeepClone().AsObject());
        var dn = Jwt.Text(token["dn"]);
        return Results.Json(new
        {
            entitlementTokens = Config.Sites.Select(site => server.SignJwt(EntitlementPayload(site, dn, host))).ToList(),
            claimsToken = (string?)null,
            Config.ProfileSettings,
            Config.ClientSettings,
            Config.HelpUrl,
            Config.MessageOfTheDay,
            Config.ClientUpdateUrl,
            Config.ForceClientUpdate,
            Config.ProxyAutoConfigUrl,
            Config.ProxyAutoConfigPersist,
            Config.TrustedNetworkCheckDnsSuffix,
            ringfenceRules = Array.Empty<object>(),
        });
    }

    private IResult DownloadScripts(ScriptsRequest request)
    {
        var scripts = new List<object>();
        foreach (var name in request.Names ?? [])
        {
            if (Config.DeviceScripts.FirstOrDefault(s => s.Name == name) is not { } script)
            {
                return CollectiveServer.Error(404, $"Unknown device script '{name}'");
            }

            var bytes = Encoding.UTF8.GetBytes(script.Content);
            scripts.Add(new { script.Name, content = Convert.ToBase64String(bytes), checksum = Sha256Hex(bytes) });
        }

        return Results.Json(scripts);
    }

    private IResult InitializeRemedyOtp(RemedyRequest request, HttpContext context)
    {
        if (TokenUser(context) is not { } user)
        {
            return CollectiveServer.Error(401, "Unknown user");
        }

        if (request.Password is not null && request.Password != user.Password)
        {
            return CollectiveServer.Error(401, InvalidCredentials);
        }

        return Results.Json(Seed(RemedyOtpType(request), "Enter your one-time password"));
    }

    private IResult RemedyOtp(RemedyRequest request, HttpContext context)
    {
        if (string.IsNullOrEmpty(request.ClaimSuffix))
        {
            return CollectiveServer.Error(400, "claimSuffix is required");
        }

        return OtpAccepted(RemedyOtpType(request), TokenUser(context), request.Otp)
            ? Remedied(context, request.ClaimSuffix)
            : CollectiveServer.Error(401, InvalidOtp, "Otp");
    }

    private IResult RemedyPassword(RemedyRequest request, HttpContext context)
    {
        if (string.IsNullOrEmpty(request.ClaimSuffix))
        {
            return CollectiveServer.Error(400, "claimSuffix is required");
        }

        var user = TokenUser(context);
        var accepted = request.SamlToken is not null
            ? Jwt.Text(server.VerifyJwt(request.SamlToken)?["username"]) == Jwt.Text(ClaimsToken(context)["username"])
            : request.SignedData is not null
                ? CertificateAuthority.IsSignedBy(Jwt.Text(ClaimsToken(context)["certificate"]), request.ClaimSuffix, request.SignedData)
                : user is not null && request.Password is not null && request.Password == user.Password;
        return accepted ? Remedied(context, request.ClaimSuffix) : CollectiveServer.Error(401, InvalidCredentials);
    }

    private async Task<IResult> UploadLogs(string id, HttpContext context)
    {
        if (id is "." or ".." || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return CollectiveServer.Error(400, "Invalid log id");
        }

        await using (var file = File.Create(Path.Combine(server.LogsFolder, id + ".zip")))
        {
            await context.Request.Body.CopyToAsync(file, context.RequestAborted);
        }

        return Results.NoContent();
    }

    private IResult IssueCertificate(PublicKeyRequest request, HttpContext context)
    {
        using var publicKey = RSA.Create();
        try
        {
            publicKey.ImportFromPem(request.PublicKey);
            using var certificate = server.Authority.Issue(Jwt.Text(ClaimsToken(context)["dn"]) ?? "", publicKey);
            return Results.Json(new { certificate = certificate.ExportCertificatePem() });
        }
        catch (Exception e) when (e is ArgumentException or CryptographicException)
        {
            return CollectiveServer.Error(400, $"Invalid public key: {e.Message}");
        }
    }

    private IResult ProviderObject(IdentityProviderConfig? provider) => provider is null
        ? CollectiveServer.Error(404, "Unknown identity provider")
        : Results.Json(new { provider.Id, provider.Name, provider.Type, redirectUrl = RedirectUrl(provider), provider.OnBoardingOtp });

    /// Sign-in page of an external (Saml/Oidc) provider: the configured one, else the stand-in's (SignInPage.cs).
    private string? RedirectUrl(IdentityProviderConfig provider) =>
        provider.RedirectUrl ?? (provider.Type is IdentityProviderType.Saml or IdentityProviderType.Oidc
            ? $"{server.ControllerUrl}sign-in/{provider.Id}"
            : null);

    /// The provider and who the request proves to be by the provider's type; else the error answer.
    private IResult? Admit(AuthenticationRequest request, string? failureType, bool redirectExternal,
        out IdentityProviderConfig provider, out string username, out UserConfig? user)
    {
        provider = null!;
        username = "";
        user = null;
        if (string.IsNullOrEmpty(request.ProviderName) || string.IsNullOrEmpty(request.DeviceId))
        {
            return CollectiveServer.Error(400, "providerName and deviceId are required");
        }

        if (Config.IdentityProviders.FirstOrDefault(p =>
                string.Equals(p.Name, request.ProviderName, StringComparison.OrdinalIgnoreCase)) is not { } found)
        {
            return CollectiveServer.Error(400, $"Unknown identity provider '{request.ProviderName}'");
        }

        provider = found;
        switch (provider.Type)
        {
            case IdentityProviderType.Saml or IdentityProviderType.Oidc:
                var external = provider.Type == IdentityProviderType.Saml ? request.SamlResponse : request.IdToken;
                if (string.IsNullOrEmpty(external ??= request.SamlResponse ?? request.IdToken))
                {
                    return redirectExternal
                        ? Results.Json(new { message = "Sign in at the identity provider", redirectUrl = RedirectUrl(found) },
                            statusCode: StatusCodes.Status303SeeOther)
                        : CollectiveServer.Error(401, InvalidCredentials, failureType);
                }

                // Signed by this server and not expired (SignInPage's token); one made for another provider is refused.
                var payload = server.VerifyJwt(external!);
                if (Jwt.Text(payload?["providerId"]) is { } tokenProvider
                    && (!Guid.TryParse(tokenProvider, out var tokenProviderId) || tokenProviderId != provider.Id))
                {
                    payload = null;
                }

                username = Jwt.Text(payload?["username"]) ?? Jwt.Text(payload?["sub"]) ?? "";
                user = FindUser(username);
                username = user?.Username ?? username;
                return username.Length > 0 ? null : CollectiveServer.Error(401, "Invalid identity provider token", failureType);

            case IdentityProviderType.Certificate:
                var names = CertificateAuthority.IsSignedBy(request.Certificate, request.DeviceId, request.SignedData)
                    ? server.Authority.CommonNamesIfIssued(request.Certificate)
                    : null;
                username = names?.FirstOrDefault(name => FindUser(name) is not null) ?? names?.LastOrDefault() ?? "";
                user = FindUser(username);
                username = user?.Username ?? username;
                return username.Length > 0 ? null : CollectiveServer.Error(401, "Certificate not issued by this Controller", failureType);

            default: // Credentials, Radius
                user = FindUser(request.Username);
                if (user is null || user.Password is null || user.Password != request.Password)
                {
                    user = null;
                    return CollectiveServer.Error(401, InvalidCredentials, failureType);
                }

                username = user.Username;
                return null;
        }
    }

    private IResult AuthenticationData(IdentityProviderConfig provider, string deviceId, string? certificate, string username,
        UserConfig? user, string? onBoardingCookie, JsonObject? remedies)
    {
        var userClaims = new JsonObject { ["username"] = username };
        foreach (var (name, value) in user?.Claims ?? [])
        {
            userClaims[name] = value?.DeepClone();
        }

        var payload = Restamp(new JsonObject
        {
            ["username"] = username,
            ["dn"] = $"CN={deviceId},CN={username},OU={provider.Name}",
            ["providerName"] = provider.Name,
            ["deviceId"] = deviceId,
            ["certificate"] = provider.Type == IdentityProviderType.Certificate ? certificate : null, // its key signs remedy answers
            ["claims"] = new JsonObject { ["user"] = userClaims, ["remedies"] = remedies?.DeepClone() ?? new JsonObject() },
        }, Config.ClaimsTokenLifetimeSeconds);
        return Results.Json(new
        {
            claimsToken = server.SignJwt(payload),
            onBoardingCookie,
            passwordWarning = user?.PasswordWarning,
            Config.OnDemandClaims,
            deviceScriptChecksums = Config.DeviceScripts
                .Select(s => new { s.Name, checksum = Sha256Hex(Encoding.UTF8.GetBytes(s.Content)) }),
            Config.InactivityTimeoutMinutes,
            Config.NetworkInactivityTimeoutEnabled,
        });
    }

    private JsonObject EntitlementPayload(SiteConfig site, string? dn, int host)
    {
        var content = new
        {
            dn,
            site = new
            {
                site.Id, site.Name, site.ShortName, site.Description, site.Routes, site.ExcludedRoutes,
                gateways = server.ListGateways().Where(g => g.SiteId == site.Id)
                    .Select(g => new { g.Name, g.Host, vpnProtocol = "tls", g.Weight }),
                entitlementBasedRouting = false,
                spaKey = (string?)null,
                spaKeyName = (string?)null,
                apiVersion = 1,
            },
            allocatedIpv4 = $"100.64.0.{host}",
            allocatedIpv6 = (string?)null,
            entitlements = new[] { new { name = site.Name, site.PolicyNames } },
        };
        return Restamp(JsonSerializer.SerializeToNode(content, CollectiveConfig.JsonOptions)!.AsObject(),
            Config.EntitlementTokenLifetimeSeconds);
    }

    private IResult Remedied(HttpContext context, string claimSuffix)
    {
        var payload = Restamp(ClaimsToken(context), Config.ClaimsTokenLifetimeSeconds);
        var claims = payload["claims"] as JsonObject ?? [];
        payload["claims"] = claims;
        var remedies = claims["remedies"] as JsonObject ?? [];
        claims["remedies"] = remedies;
        remedies[claimSuffix] = DateTime.UtcNow.ToString("O");
        return Results.Json(new { claimsToken = server.SignJwt(payload) });
    }

    /// A copy with a new jti, iat and exp.
    private static JsonObject Restamp(JsonObject payload, int lifetimeSeconds)
    {
        var copy = payload.DeepClone().AsObject();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        copy["jti"] = Guid.NewGuid().ToString();
        copy["iat"] = now;
        copy["exp"] = now + lifetimeSeconds;
        return copy;
    }

    private static OtpSeed Seed(OtpType type, string message) => type switch
    {
        OtpType.Push => new OtpSeed(type, "Approve the sign-in on your device", true, 30, null),
        OtpType.Radius => new OtpSeed(type, message, false, 0, RandomToken()),
        _ => new OtpSeed(type, message, false, 0, null),
    };

    /// Push: the client sends the password (or "push") and the user approves on the device; else the user's code.
    private static bool OtpAccepted(OtpType type, UserConfig? user, string? otp) =>
        user is not null && !string.IsNullOrEmpty(otp) && (type == OtpType.Push
            ? user.PushApproved && (otp == "push" || otp == user.Password)
            : otp == user.Otp);

    private OtpType RemedyOtpType(RemedyRequest request) =>
        Config.IdentityProviders.Any(p => p.Id == request.ProviderId && p.OnBoardingOtpType == OtpType.Push)
            ? OtpType.Push
            : OtpType.Otp;

    private bool HasOnBoardingCookie(string username, string deviceId, string? cookie)
    {
        lock (_lock)
        {
            return cookie is not null && _onBoardingCookies.TryGetValue((username, deviceId), out var issued)
                && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(issued), Encoding.UTF8.GetBytes(cookie));
        }
    }

    private JsonObject? BearerPayload(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? server.VerifyJwt(header[7..].Trim()) : null;
    }

    private static JsonObject ClaimsToken(HttpContext context) => (JsonObject)context.Items[ClaimsItem]!;

    private UserConfig? TokenUser(HttpContext context) => FindUser(Jwt.Text(ClaimsToken(context)["username"]));

    private UserConfig? FindUser(string? username) =>
        Config.Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    private static string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private static string RandomToken() => Jwt.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
}
