// Stand-in for the product's Controller and its Gateways, written from what the client's callers
// need; it is not a real product component. This file: one client's TLS connection to a Gateway: control packets
// and the JSON-RPC control channel, as the client speaks them.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RpcError = (int Code, string Message);

namespace Collective;

internal sealed class GatewayConnection(CollectiveServer server, GatewayEndpoint gateway, TcpClient tcp)
{
    // Control packet: [0xFA][subtype][u16 BE payload length][payload].
    public const byte Ready = 0, Routes = 5, JsonRpc = 7, Fragment = 8;
    private const byte Control = 0xFA, Uncompressed = 0, Zlib = 2;

    // JSON-RPC error codes of the control channel.
    private const int NoSession = 0, InvalidMessage = 2, ClaimsTokenInvalid = 3, EntitlementTokenInvalid = 4,
        ClaimsTokenExpired = 5, EntitlementTokenExpired = 6, EntitlementTokenRevoked = 7, ClaimsTokenRevoked = 8,
        UntrustedClaimsTokenInvalid = 9, MethodNotFound = -32601, ParseError = -32700;

    private readonly Lock _lock = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private volatile SslStream? _ssl;
    private GatewaySession? _session;
    // The tokens of the session (login, then update-tokens); null before a login and after session-removed.
    private (string Claims, string Entitlement, string Untrusted)? _tokens;

    public GatewayEndpoint Gateway => gateway;

    /// Null until the TLS handshake succeeded.
    public GatewaySession? Session
    {
        get
        {
            lock (_lock)
            {
                return _session;
            }
        }
    }

    public Task Running { get; private set; } = Task.CompletedTask;

    public void Start(CancellationToken stop) => Running = Task.Run(() => RunAsync(stop));

    /// Closes the socket; the read loop then ends and records the session closed.
    public void Close() => tcp.Dispose();

    public void RemoveSession() => Update(session => session with { LoggedIn = false }, clearTokens: true);

    public async Task<bool> SendAsync(byte[] packet)
    {
        if (_ssl is not { } ssl)
        {
            return false;
        }

        await _writeLock.WaitAsync();
        try
        {
            await ssl.WriteAsync(packet);
            await ssl.FlushAsync();
            return true;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException or NotSupportedException)
        {
            Close();
            return false;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public static byte[] Packet(byte subtype, ReadOnlySpan<byte> payload)
    {
        var packet = new byte[4 + payload.Length];
        packet[0] = Control;
        packet[1] = subtype;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), checked((ushort)payload.Length));
        payload.CopyTo(packet.AsSpan(4));
        return packet;
    }

    /// One JSON-RPC message in a ctrl-7 packet: uncompressed, or zlib when it would not fit (never fragments).
    public static byte[] JsonPacket(JsonNode message)
    {
        var json = Encoding.UTF8.GetBytes(message.ToJsonString());
        if (json.Length < ushort.MaxValue)
        {
            return Packet(JsonRpc, [Uncompressed, .. json]);
        }

        using var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal))
        {
            zlib.Write(json);
        }

        return Packet(JsonRpc, [Zlib, .. packed.ToArray()]);
    }

    private async Task RunAsync(CancellationToken stop)
    {
        SslStream? ssl = null;
        try
        {
            ssl = new SslStream(tcp.GetStream(), false);
            if (!await HandshakeAsync(ssl, stop))
            {
                return;
            }

            _ssl = ssl;
            await SendAsync(Packet(Ready, []));
            await SendAsync(Packet(Routes, RoutesPayload()));
            await ReadLoopAsync(ssl, stop);
        }
        catch (Exception)
        {
            // Whatever ends the read loop (the client left, Close, a broken packet, the stop) ends the connection.
        }
        finally
        {
            Close();
            if (ssl is not null)
            {
                await _writeLock.WaitAsync(CancellationToken.None);
                await ssl.DisposeAsync();
                _writeLock.Release();
            }

            Update(session => session with { Open = false, LoggedIn = false }, clearTokens: true);
        }
    }

    /// Server certificate from the CA; the client certificate must chain up to the CA.
    private async Task<bool> HandshakeAsync(SslStream ssl, CancellationToken stop)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = server.Authority.ServerCertificate,
                ClientCertificateRequired = true,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, certificate, _, _) => !server.RefuseClientCertificates
                    && certificate is not null
                    && server.Authority.CommonNamesIfIssued(Convert.ToBase64String(certificate.GetRawCertData())) is not null,
            }, timeout.Token);
        }
        catch (Exception)
        {
            server.HandshakeRefused(this);
            return false;
        }

        lock (_lock)
        {
            _session = new GatewaySession(server.NextSessionId(), gateway.SiteId, gateway.Name);
        }

        server.GatewayChanged();
        return true;
    }

    private async Task ReadLoopAsync(SslStream ssl, CancellationToken stop)
    {
        var header = new byte[6];
        MemoryStream? fragments = null;
        while (true)
        {
            await ssl.ReadExactlyAsync(header.AsMemory(0, 4), stop);
            if (header[0] != Control)
            {
                await SkipIpPacketAsync(ssl, header, stop);
                continue;
            }

            var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2))];
            await ssl.ReadExactlyAsync(payload, stop);
            switch (header[1])
            {
                case JsonRpc when payload.Length >= 2:
                    await HandleJsonAsync(payload[0], payload.AsSpan(1).ToArray());
                    break;
                case Fragment when payload.Length > 6:
                    // [0] inner subtype (7), [1] compression (the client always says 2), [2..5] bytes left after this one.
                    (fragments ??= new MemoryStream()).Write(payload.AsSpan(6));
                    if (BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(2)) == 0)
                    {
                        if (payload[0] == JsonRpc)
                        {
                            await HandleJsonAsync(payload[1], fragments.ToArray());
                        }

                        fragments = null;
                    }

                    break;
            }
        }
    }

    /// The client's IP packets (native data path only) are read past: IPv4 total length, IPv6 40 + payload length.
    private static async Task SkipIpPacketAsync(SslStream ssl, byte[] header, CancellationToken stop)
    {
        var version = header[0] >> 4;
        if (version == 6)
        {
            await ssl.ReadExactlyAsync(header.AsMemory(4, 2), stop);
        }

        var remaining = version switch
        {
            4 => BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 4,
            6 => 40 - 6 + BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)),
            _ => throw new InvalidDataException($"Neither a control nor an IP packet (first byte {header[0]})"),
        };
        await ssl.ReadExactlyAsync(new byte[Math.Max(remaining, 0)], stop);
    }

    private async Task HandleJsonAsync(byte compression, byte[] data)
    {
        JsonObject? message = null;
        try
        {
            message = JsonNode.Parse(compression == Zlib ? Inflate(data) : data) as JsonObject;
        }
        catch (JsonException)
        {
        }

        if (message is null)
        {
            await ReplyAsync(null, null, (ParseError, "Not a JSON-RPC message"));
            return;
        }

        if (Jwt.Text(message["method"]) is not { } method)
        {
            return; // a response: the stand-in sends only notifications, so there is nothing to match it to
        }

        Update(session => session with { Methods = [.. session.Methods, method] });
        var parameters = message["params"] as JsonObject;
        RpcError? error = method switch
        {
            "login" or "update-tokens" when parameters is null => (InvalidMessage, "params must be an object"),
            "login" => Tokens(parameters, login: true),
            "update-tokens" => Tokens(parameters, login: false),
            "unreachable-sites" => UnreachableSites(parameters),
            _ => (MethodNotFound, $"Method '{method}' not found"),
        };
        if (message.ContainsKey("id"))
        {
            await ReplyAsync(message["id"]?.DeepClone(), error is null ? true : null, error);
        }
    }

    /// login / update-tokens: null when accepted, else the error. update-tokens keeps the previous token for a null field.
    private RpcError? Tokens(JsonObject parameters, bool login)
    {
        var version = parameters["version"] is JsonValue value && value.TryGetValue<int>(out var number) ? number : (int?)null;
        var claimsToken = Jwt.Text(parameters["claimsToken"]);
        var entitlementToken = Jwt.Text(parameters["entitlementToken"]);
        var untrustedToken = Jwt.Text(parameters["untrustedClaimsToken"]);
        var request = new GatewayTokenRequest(version, Id(claimsToken), Id(entitlementToken),
            Jwt.DecodeUnverified(untrustedToken)?["claims"]?.DeepClone() as JsonObject, null);
        string? username = null;
        var previous = login ? null : CurrentTokens();
        claimsToken ??= previous?.Claims;
        entitlementToken ??= previous?.Entitlement;
        untrustedToken ??= previous?.Untrusted;
        var error = !login && previous is null
            ? (NoSession, "No session: log in first")
            : Check(claimsToken, entitlementToken, untrustedToken, out username);
        request = request with { ErrorCode = error?.Code };
        if (error is null)
        {
            lock (_lock)
            {
                _tokens = (claimsToken!, entitlementToken!, untrustedToken!);
            }
        }

        Update(session => login
            ? session with
            {
                LastLogin = request,
                LoggedIn = error is null || session.LoggedIn,
                Username = error is null ? username : session.Username,
            }
            : session with { LastUpdateTokens = request });
        return error;
    }

    private (string Claims, string Entitlement, string Untrusted)? CurrentTokens()
    {
        lock (_lock)
        {
            return _tokens;
        }
    }

    /// Claims token (3/8/5), entitlement token (4/7/6) for this Gateway's site and the same dn, device claims (9).
    private RpcError? Check(string? claimsToken, string? entitlementToken, string? untrustedToken, out string? username)
    {
        username = null;
        if (Verify(claimsToken, "Claims", ClaimsTokenInvalid, ClaimsTokenRevoked, ClaimsTokenExpired, out var claims) is { } claimsError)
        {
            return claimsError;
        }

        if (Verify(entitlementToken, "Entitlement", EntitlementTokenInvalid, EntitlementTokenRevoked, EntitlementTokenExpired,
                out var entitlement) is { } entitlementError)
        {
            return entitlementError;
        }

        username = Jwt.Text(claims!["username"]);
        return Jwt.Text(entitlement!["site"]?["id"]) != gateway.SiteId
            ? (EntitlementTokenInvalid, $"Entitlement token is not for site {gateway.SiteId} of this Gateway")
            : Jwt.Text(entitlement["dn"]) != Jwt.Text(claims["dn"])
                ? (EntitlementTokenInvalid, "Entitlement token is for another user (dn)")
                : Jwt.DecodeUnverified(untrustedToken) is null
                    ? (UntrustedClaimsTokenInvalid, "Untrusted claims token cannot be decoded")
                    : null;
    }

    /// Signed by this server (else invalid), its "jti" not revoked, not expired: in that order.
    private RpcError? Verify(string? jwt, string name, int invalid, int revoked, int expired, out JsonObject? payload)
    {
        payload = server.VerifyJwtSignature(jwt);
        return payload is null ? (invalid, $"{name} token invalid")
            : server.IsRevoked(Jwt.Text(payload["jti"])) ? (revoked, $"{name} token revoked")
            : server.VerifyJwt(jwt!) is null ? (expired, $"{name} token expired")
            : null;
    }

    private RpcError? UnreachableSites(JsonObject? parameters)
    {
        if (parameters?["sites"] is not JsonArray)
        {
            return (InvalidMessage, "params.sites must be an array");
        }

        return null;
    }

    private Task<bool> ReplyAsync(JsonNode? id, bool? result, RpcError? error)
    {
        var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
        if (error is { } failure)
        {
            reply["error"] = new JsonObject { ["code"] = failure.Code, ["message"] = failure.Message };
        }
        else
        {
            reply["result"] = result;
        }

        return SendAsync(JsonPacket(reply));
    }

    /// The site's configured routes that are IPv4/IPv6 CIDRs: [compression 0] then {family 4|6, prefix, address}.
    private byte[] RoutesPayload()
    {
        var payload = new List<byte> { Uncompressed };
        var site = server.Config.Sites.FirstOrDefault(s => s.Id == gateway.SiteId);
        foreach (var route in site?.Routes ?? [])
        {
            var parts = route.Split('/');
            if (parts.Length == 2 && IPAddress.TryParse(parts[0], out var address) && byte.TryParse(parts[1], out var prefix)
                && address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
            {
                var bytes = address.GetAddressBytes();
                if (prefix <= bytes.Length * 8)
                {
                    payload.AddRange([(byte)(bytes.Length == 4 ? 4 : 6), prefix, .. bytes]);
                }
            }
        }

        return [.. payload];
    }

    /// zlib; when that fails the data is taken as it is (the client marks fragments 2 even when it did not pack).
    private static byte[] Inflate(byte[] data)
    {
        try
        {
            using var unpacked = new MemoryStream();
            using (var zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                zlib.CopyTo(unpacked);
            }

            return unpacked.ToArray();
        }
        catch (InvalidDataException)
        {
            return data;
        }
    }

    private static string? Id(string? jwt) => Jwt.Text(Jwt.DecodeUnverified(jwt)?["jti"]);

    private void Update(Func<GatewaySession, GatewaySession> change, bool clearTokens = false)
    {
        lock (_lock)
        {
            if (_session is null)
            {
                return;
            }

            _session = change(_session);
            if (clearTokens)
            {
                _tokens = null;
            }
        }

        server.GatewayChanged();
    }
}
