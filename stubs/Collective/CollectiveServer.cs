// Stand-in for the product's Controller and its Gateways, written from what the client's callers
// need; it is not a real product component. This file: the HTTPS host that tests start in-process.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;

namespace Collective;

/// A Gateway the sites' entitlement tokens point at; its TLS listener is in Gateway.cs.
public sealed record GatewayEndpoint(string SiteId, string SiteName, string Name, int Port, int Weight)
{
    public string Host => $"127.0.0.1:{Port}";
}

public sealed partial class CollectiveServer : IAsyncDisposable
{
    public const int MinApiVersion = 1;
    public const int MaxApiVersion = 1;

    private readonly WebApplication _app;
    private readonly byte[] _jwtSecret;
    private readonly List<GatewayEndpoint> _gateways;
    private readonly ConcurrentDictionary<string, JsonObject> _deviceClaims = new();
    private int _disposed;

    private CollectiveServer(CollectiveConfig config, int port)
    {
        Config = config;
        foreach (var provider in config.IdentityProviders.Where(p => p.Id == Guid.Empty))
        {
            provider.Id = Guid.NewGuid();
        }

        Authority = CertificateAuthority.Create(config.CaFolder, config.NextCa);
        _jwtSecret = config.JwtSecret is { } secret ? Encoding.UTF8.GetBytes(secret) : RandomNumberGenerator.GetBytes(32);
        _gateways = config.Sites
            .SelectMany(site => site.Gateways.Select(gateway => new GatewayEndpoint(site.Id, site.Name, gateway.Name,
                gateway.Port, gateway.Weight))) // port 0 is resolved when the listener binds (StartGateways)
            .ToList();
        LogsFolder = Directory.CreateTempSubdirectory("collective-logs-").FullName;

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Limits.MaxRequestBodySize = null; // log uploads
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(Authority.ServerCertificate));
        });
        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));
        builder.Services.Configure<RouteHandlerOptions>(options => options.ThrowOnBadRequest = true);
        // No Ctrl+C/SIGTERM handling by the host: a test process stays killable; Program handles its own signals.
        builder.Services.AddSingleton<IHostLifetime, SignalFreeLifetime>();
        _app = builder.Build();

        var api = new ControllerApi(this);
        _app.Use(JsonErrors);
        _app.Use(CheckApiVersion);
        _app.Use(api.CheckClaimsToken);
        api.Map(_app);
        new SignInPage(this).Map(_app);
    }

    /// https://127.0.0.1:PORT/
    public Uri ControllerUrl { get; private set; } = null!;

    /// Base64 DER of the CA.
    public string CaCertificate => Convert.ToBase64String(Authority.Ca.RawData);

    /// Lower-case hex SHA-256 of the CA's DER, no separators.
    public string CaFingerprint => Convert.ToHexStringLower(SHA256.HashData(Authority.Ca.RawData));

    public CollectiveConfig Config { get; }

    /// By username: the "claims" object of the device claims token of the user's last /authorization.
    public IReadOnlyDictionary<string, JsonObject> LastDeviceClaims => _deviceClaims;

    /// Uploaded logs are stored here as {id}.zip (a temporary folder, removed on dispose).
    public string LogsFolder { get; }

    internal CertificateAuthority Authority { get; }

    public static async Task<CollectiveServer> StartAsync(CollectiveConfig config, int port = 0)
    {
        var server = new CollectiveServer(config, port);
        try
        {
            server.StartGateways();
            await server._app.StartAsync();
        }
        catch
        {
            await server.DisposeAsync();
            throw;
        }

        var actualPort = server._app.Urls.Select(url => new Uri(url).Port).First();
        server.ControllerUrl = new Uri($"https://127.0.0.1:{actualPort}/");
        return server;
    }

    /// The Gateways of all sites, ports resolved once started.
    public IReadOnlyList<GatewayEndpoint> ListGateways() => _gateways;

    public string SignJwt(JsonObject payload) => Jwt.Sign(payload, _jwtSecret);

    /// The payload when this server signed the JWT and it has not expired; else null.
    public JsonObject? VerifyJwt(string jwt) => Jwt.Verify(jwt, _jwtSecret);

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        await StopGatewaysAsync();
        await _app.StopAsync();
        await _app.DisposeAsync();
        Authority.Dispose();
        try
        {
            Directory.Delete(LogsFolder, true);
        }
        catch (IOException)
        {
        }
    }

    internal void RecordDeviceClaims(string username, JsonObject claims) => _deviceClaims[username] = claims;

    internal static IResult Error(int status, string message, string? failureType = null) => failureType is null
        ? Results.Json(new { message }, statusCode: status)
        : Results.Json(new { failureType, message }, statusCode: status);

    [GeneratedRegex(@"application/vnd\.collective\.client-v(\d+)\+json", RegexOptions.IgnoreCase)]
    private static partial Regex AcceptedVersion();

    private static async Task CheckApiVersion(HttpContext context, RequestDelegate next)
    {
        if (SignInPage.IsBrowserPath(context.Request.Path))
        {
            await next(context);
            return;
        }

        var match = AcceptedVersion().Match(context.Request.Headers.Accept.ToString());
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var version)
            || version is < MinApiVersion or > MaxApiVersion)
        {
            await Error(StatusCodes.Status406NotAcceptable,
                    $"Unsupported API version; this Controller supports versions {MinApiVersion}..{MaxApiVersion} " +
                    "(Accept: application/vnd.collective.client-v{N}+json)")
                .ExecuteAsync(context);
            return;
        }

        await next(context);
    }

    /// Every error answer has a JSON body with at least "message".
    private static async Task JsonErrors(HttpContext context, RequestDelegate next)
    {
        try
        {
            await next(context);
        }
        catch (BadHttpRequestException e) when (!context.Response.HasStarted)
        {
            await Error(e.StatusCode, e.Message).ExecuteAsync(context);
            return;
        }
        catch (Exception e) when (!context.Response.HasStarted)
        {
            await Error(StatusCodes.Status500InternalServerError, e.Message).ExecuteAsync(context);
            return;
        }

        var status = context.Response.StatusCode;
        if (status >= 400 && !context.Response.HasStarted && context.Response.ContentType is null)
        {
            await Error(status, ReasonPhrases.GetReasonPhrase(status)).ExecuteAsync(context);
        }
    }

    private sealed class SignalFreeLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
