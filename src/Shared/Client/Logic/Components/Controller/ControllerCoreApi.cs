/*
 * Sends the client's requests to the Controller's REST API synchronously and turns the answers
 * into tokens, providers, OTP seeds and certificates. GetCaCertificate fetches the CA with a
 * client that accepts any server certificate. Initialize or ReinitializeFetcher then stores that
 * CA and builds the shared HttpClient, and every other call goes through the private Send, which
 * throws until that client exists. Each request carries a versioned Accept header, a bearer token
 * when a claims token is given, and a JSON body. Error statuses come back as typed exceptions,
 * transport failures as IOException or CertificateInvalidException. Connections can be bound to an
 * override source address and are rebuilt when it changes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

/// The Controller's REST API over HTTPS. After Initialize every request pins the server certificate to the
/// Controller's CA; only the CA itself is fetched without (the caller checks its fingerprint).
public class ControllerCoreApi
{
    /// <summary>
    /// Used until ReinitializeFetcher sets another version; it goes into the Accept header of every
    /// request.
    /// </summary>
    public const int DefaultApiVersion = 1;

    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly TimeSpan _timeout;
    private HttpClient? _client;
    private X509Certificate2? _caCertificate;
    private int _apiVersion = DefaultApiVersion;
    /// <summary>
    /// Written by the certificate callback, which may run on another thread, and read by Send's
    /// exception filter once client.Send fails; volatile makes that write visible to the filter.
    /// </summary>
    private volatile bool _caRejected;

    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _timeout = TimeSpan.FromSeconds(connectionTimeout);
        // A change of override source address rebuilds the client, so new connections bind to the
        // new address.
        _overrideSrcIpProvider.OnOverrideSrcUpdated += ResetConnection;
    }

    /// <summary>
    /// True from the first ResetConnection that has a CA loaded until CleanUp.
    /// </summary>
    public bool IsInitialized => _client != null;

    public ControllerUrl ControllerUrl { get; private set; }

    /// Builds the client pinned to the CA and makes the first contact with the Controller through it.
    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
    {
        ReinitializeFetcher(controllerUrl, _apiVersion, caCertificate);
        // This GET goes through the pinned client, so a server whose certificate does not chain to
        // the given CA fails here rather than at the first real call; the answer itself is
        // discarded.
        Send(HttpMethod.Get, "certificate-authority");
    }

    public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
    {
        ControllerUrl = controllerUrl;
        _apiVersion = apiVersion;
        // The CA string is base64 of the encoded certificate; a malformed string throws before the
        // client is rebuilt, after ControllerUrl and the version have already been set.
        _caCertificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(caCertificate));
        ResetConnection();
    }

    /// Drops the pooled connections.
    public void ResetConnection()
    {
        // Without a CA there is nothing to pin to, so no client is built; an address change before
        // Initialize or after CleanUp therefore does nothing.
        if (_caCertificate == null) return;
        // Disposing the old client closes its pooled connections, so the next request opens a new
        // one through ConnectAsync with the current source address.
        _client?.Dispose();
        _client = CreateClient(ValidateWithCa);
    }

    public void CleanUp()
    {
        _client?.Dispose();
        _client = null;
        // After this, IsInitialized is false and every call except GetCaCertificate throws
        // InvalidOperationException until Initialize runs again.
        _caCertificate = null;
    }

    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        // This throwaway client accepts any server certificate, because the CA it fetches is not
        // known yet, and it is disposed once the answer is read. It still uses the current API
        // version, and the answer must hold a string "certificate" field.
        using var trustOnFirstUse = CreateClient((_, _, _, _) => true);
        return ReadString(Send(trustOnFirstUse, controllerUrl, HttpMethod.Get, "certificate-authority"), "certificate");
    }

    public string GetNextCaCertificate(ClaimsToken claimsToken)
    {
        return ReadString(Send(HttpMethod.Get, "certificate-authority/next", claimsToken), "certificate");
    }

    public ProviderNameObject? GetIdentityProviderByName(string name)
    {
        // The name is escaped so that spaces or slashes stay in one path segment: "A B" gives
        // identity-providers/name/A%20B.
        return GetIdentityProvider($"identity-providers/name/{Uri.EscapeDataString(name)}");
    }

    public ProviderNameObject? GetIdentityProviderById(Guid id)
    {
        return GetIdentityProvider($"identity-providers/id/{id}");
    }

    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken,
        string? onBoardingCookie)
    {
        var request = CreateAuthenticationRequest(provider, deviceInfo);
        request.OnBoardingCookie = onBoardingCookie;
        // The claims token, when given, goes in the Authorization header; a null onboarding cookie
        // leaves that field null in the body.
        return ReadAuthenticationData(Send(HttpMethod.Post, "authentication", claimsToken, request));
    }

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
    {
        // The onboarding OTP setup is sent without a claims token.
        return ToOtpSeed(Send(HttpMethod.Post, "authentication/otp/initialize", null, CreateAuthenticationRequest(provider, deviceInfo)));
    }

    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo,
        string otp, string? state, int timeout)
    {
        var request = CreateAuthenticationRequest(provider, deviceInfo);
        request.Otp = otp;
        request.State = state;
        request.Timeout = timeout;
        return ReadAuthenticationData(Send(HttpMethod.Post, "authentication/otp", claimsToken, request));
    }

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
    {
        // TokenParser serializes the device claims token into the body, while the claims token
        // authorizes the request.
        var body = new { DeviceClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken) };
        var authorizationData = Send(HttpMethod.Post, "authorization", claimsToken, body).ToObject<AuthorizationData>()!;
        // Reading Tokens.Count and ClaimsToken here makes a null Tokens list, or any failure from
        // the ClaimsToken getter, throw inside this call instead of later at a caller.
        _ = authorizationData.Tokens.Count;
        _ = authorizationData.ClaimsToken;
        return authorizationData;
    }

    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
    {
        return ReadClaimsToken(Send(HttpMethod.Post, "claims-token/refresh", claimsToken));
    }

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string?> names)
    {
        return Send(HttpMethod.Post, "device-scripts/download", claimsToken, new { Names = names })
            .ToObject<List<DeviceScriptFileContract>>()!;
    }

    public IOtpSeed? InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string? password)
    {
        return ToOtpSeed(Send(HttpMethod.Post, "remedy/otp/initialize", claimsToken, new { ProviderId = providerId, Password = password }));
    }

    public ClaimsToken? GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
    {
        var body = new { info.RemedyProperties.ProviderId, info.RemedyProperties.ClaimSuffix, info.Otp, info.State };
        return ReadClaimsToken(Send(HttpMethod.Post, "remedy/otp", claimsToken, body));
    }

    public ClaimsToken? GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
    {
        var body = new { info.RemedyProperties.ProviderId, info.RemedyProperties.ClaimSuffix, info.Password, info.SamlToken, info.SignedData };
        return ReadClaimsToken(Send(HttpMethod.Post, "remedy/password", claimsToken, body));
    }

    public void UploadLogs(ClaimsToken claimsToken, string zipPath, string id, string hostname)
    {
        // The whole zip is read into memory before it is sent.
        var content = new ByteArrayContent(File.ReadAllBytes(zipPath));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        // The id is escaped into the path and the hostname into the query: id "a/b" gives
        // logs/a%2Fb.
        Send(HttpMethod.Post, $"logs/{Uri.EscapeDataString(id)}?hostname={Uri.EscapeDataString(hostname)}", claimsToken, content: content);
    }

    public string? SignVpnCertificate(ClaimsToken claimsToken, string rsaPublicKey)
    {
        // A missing "certificate" field throws FormatException, so this path returns a string and
        // not null.
        return ReadString(Send(HttpMethod.Post, "certificate", claimsToken, new { PublicKey = rsaPublicKey }), "certificate");
    }

    private ProviderNameObject? GetIdentityProvider(string path)
    {
        try
        {
            return Send(HttpMethod.Get, path).ToObject<ProviderNameObject>();
        }
        catch (HttpNotFoundException)
        {
            // A 404 means no provider with that name or id, which callers get as null; every other
            // error propagates.
            return null;
        }
    }

    private static AuthenticationRequestContract CreateAuthenticationRequest(IdentityProvider provider, DeviceInfo deviceInfo)
    {
        var request = new AuthenticationRequestContract { ProviderName = provider.Name, DeviceId = deviceInfo.DeviceId };
        // Common fields are set first; the provider then gets the request to add its own.
        provider.AddAuthentication(request);
        return request;
    }

    private static AuthenticationData ReadAuthenticationData(string json)
    {
        var authenticationData = json.ToObject<AuthenticationData>()!;
        // Reads ClaimsToken once, so any failure its getter raises surfaces inside this call.
        _ = authenticationData.ClaimsToken;
        return authenticationData;
    }

    private static ClaimsToken ReadClaimsToken(string json) => TokenParser.ParseClaimsToken(ReadString(json, "claimsToken"));

    private static string ReadString(string json, string name)
    {
        // A missing field or a JSON null ends in FormatException naming the field:
        // {"certificate":null} throws, while {"certificate":"x"} returns "x".
        return (string?)json.ToObject<JsonObject>()?[name] ?? throw new FormatException($"The answer has no '{name}'.");
    }

    private static IOtpSeed ToOtpSeed(string json)
    {
        var seed = json.ToObject<JsonObject>() ?? throw new FormatException("The answer has no OTP seed.");
        var message = (string?)seed["message"];
        // A seed without a timeout gets 0.
        var timeout = (int?)seed["timeout"] ?? 0;
        // An unknown or missing type falls back to a plain OtpSeed carrying only the message;
        // {"type":"Radius","message":"m","state":"s"} becomes a RadiusChallenge with State "s".
        return (string?)seed["type"] switch
        {
            "Push" => new PushOtp { Message = message, Timeout = timeout, SendPassword = (bool?)seed["sendPassword"] ?? false },
            "Fido2" => new FIDO2Otp { Message = message, Timeout = timeout },
            "Radius" => new RadiusChallenge { Message = message, State = (string?)seed["state"] },
            _ => new OtpSeed { Message = message }
        };
    }

    private string Send(HttpMethod method, string path, ClaimsToken? claimsToken = null, object? body = null, HttpContent? content = null)
    {
        if (_client == null)
        {
            throw new InvalidOperationException("The Controller API is not initialized.");
        }

        return Send(_client, ControllerUrl, method, path, claimsToken, body, content);
    }

    private string Send(HttpClient client, ControllerUrl controllerUrl, HttpMethod method, string path,
        ClaimsToken? claimsToken = null, object? body = null, HttpContent? content = null)
    {
        using var request = new HttpRequestMessage(method, new Uri(controllerUrl.Url, "/" + path));
        // Version 1, for example, asks for application/vnd.collective.client-v1+json.
        request.Headers.Accept.ParseAdd($"application/vnd.collective.client-v{_apiVersion}+json");
        if (claimsToken != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", claimsToken.Token);
        }

        // Raw content takes priority over body; with neither, the request has no body.
        request.Content = content ?? (body == null ? null : new StringContent(body.ToJson(), Encoding.UTF8, "application/json"));
        Log.Debug($"{method} {request.RequestUri}");

        HttpResponseMessage response;
        try
        {
            // Cleared before each send, so the filter below sees only a rejection raised during
            // this request.
            _caRejected = false;
            response = client.Send(request);
        }
        catch (HttpRequestException e) when (_caRejected)
        {
            // Checked first because the callback's rejection also surfaces as an
            // HttpRequestException, and it is reported as a certificate that the pinned CA did not
            // issue.
            throw new CertificateInvalidException($"The certificate of '{controllerUrl.Url.Host}' is not issued by its CA.", ca: true);
        }
        catch (HttpRequestException e) when (e.InnerException is System.Security.Authentication.AuthenticationException)
        {
            // Other TLS failures, including the non-chain policy errors the callback rejects
            // without setting _caRejected, keep the TLS layer's message.
            throw new CertificateInvalidException(e.InnerException.Message);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or SocketException)
        {
            // Connection failures and timeouts become IOException; HttpClient reports its own
            // Timeout as TaskCanceledException.
            throw new IOException(e.Message, e);
        }

        using (response)
        {
            // The body is read in full for both outcomes, so error answers can be parsed.
            var text = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
            if (response.IsSuccessStatusCode)
            {
                return text;
            }

            // The message is taken from the JSON "message" field, then the reason phrase, then the
            // status name; a 404 with {"message":"gone"} throws HttpNotFoundException with "gone".
            var message = ReadErrorMessage(text) ?? response.ReasonPhrase ?? response.StatusCode.ToString();
            // A 303 reaches this point as a status because the handler does not follow redirects.
            throw (int)response.StatusCode switch
            {
                303 => new HttpSeeOtherException(text, message),
                401 => new HttpUnauthorizedException(text, message),
                402 => new HttpLicenseException(text, message),
                404 => new HttpNotFoundException(text, message),
                406 => new HttpNotAcceptableException(text, message),
                412 => new HttpPreconditionFailedException(text, message),
                var code => new HttpException(code, text, message)
            };
        }
    }

    private static string? ReadErrorMessage(string body)
    {
        try
        {
            // Only FormatException is caught, so a body that is not JSON gives null here when
            // parsing reports it that way.
            return (string?)body.ToObject<JsonObject>()?["message"];
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private bool ValidateWithCa(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        // Any policy error other than a chain error, such as a host name mismatch, rejects the
        // certificate; chain errors are let through because the chain is checked again against the
        // pinned CA alone.
        if (certificate == null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None)
        {
            return false;
        }

        // _caCertificate is set whenever a client using this callback exists, because
        // ResetConnection builds one only after a CA is loaded.
        var valid = IsIssuedBy(certificate, _caCertificate!);
        _caRejected = !valid;
        return valid;
    }

    /// The certificate's chain ends at the CA (and at no other root).
    internal static bool IsIssuedBy(X509Certificate certificate, X509Certificate2 caCertificate)
    {
        using var pinnedChain = new X509Chain();
        // CustomRootTrust makes the given CA the only root the chain may end at, so a chain ending
        // at a system root fails.
        pinnedChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        pinnedChain.ChainPolicy.CustomTrustStore.Add(caCertificate);
        // Revocation is not checked, so no CRL or OCSP fetch happens during the handshake.
        pinnedChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return pinnedChain.Build(new X509Certificate2(certificate));
    }

    private HttpClient CreateClient(RemoteCertificateValidationCallback validation)
    {
        // Redirects are off so that a 303 reaches Send; ConnectTimeout limits the TCP connect and
        // HttpClient.Timeout limits the whole request, both taken from the same seconds value.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = _timeout,
            SslOptions = { RemoteCertificateValidationCallback = validation },
            ConnectCallback = ConnectAsync
        };
        return new HttpClient(handler) { Timeout = _timeout };
    }

    /// Connects from the override source address when one is set.
    private async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        // A new socket for each connection; NoDelay turns off Nagle so small requests go out
        // without delay.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // A null, empty or unparsable override leaves the OS to choose the source address;
            // port 0 lets it choose the port.
            if (IPAddress.TryParse(_overrideSrcIpProvider.OverrideSrcIp, out var source))
            {
                socket.Bind(new IPEndPoint(source, 0));
            }

            await socket.ConnectAsync(context.DnsEndPoint, cancellationToken);
            // The stream owns the socket, so disposing the connection closes it.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // On a bind or connect failure the socket is disposed before rethrowing, so it is not
            // left open.
            socket.Dispose();
            throw;
        }
    }
}
