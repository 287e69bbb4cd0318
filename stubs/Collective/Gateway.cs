// Stand-in for the product's Controller and its Gateways, written from what the client's callers
// need; it is not a real product component. This file: the Gateways' listeners, what they record and what tests
// push through them.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Collective;

/// One TLS connection to a Gateway, as recorded for tests (an immutable snapshot).
public sealed record GatewaySession(int Id, string SiteId, string GatewayName)
{
    public bool Open { get; init; } = true;
    public DateTimeOffset OpenedAt { get; init; } = DateTimeOffset.UtcNow;
    /// "username" of the claims token of the last successful login.
    public string? Username { get; init; }
    /// A login succeeded and neither session-removed nor a disconnect came after it.
    public bool LoggedIn { get; init; }
    public GatewayTokenRequest? LastLogin { get; init; }
    public GatewayTokenRequest? LastUpdateTokens { get; init; }
    /// The methods of the JSON-RPC requests and notifications the client sent, in order.
    public IReadOnlyList<string> Methods { get; init; } = [];
}

/// A login or update-tokens request as sent: the ids ("jti") of the tokens (null when the field was null or the token
/// unreadable), the "claims" of the untrusted claims token, and the error code answered (null: result true).
public sealed record GatewayTokenRequest(int? Version, string? ClaimsTokenId, string? EntitlementTokenId,
    JsonObject? DeviceClaims, int? ErrorCode);

public sealed partial class CollectiveServer
{
    private readonly Lock _gatewayLock = new();
    private readonly List<(TcpListener Listener, Task Accepting)> _gatewayListeners = [];
    private readonly List<GatewayConnection> _gatewayConnections = [];
    private readonly ConcurrentDictionary<string, byte> _revokedTokenIds = new();
    private readonly CancellationTokenSource _gatewayStop = new();
    private TaskCompletionSource _gatewayChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _nextSessionId;

    /// When true, every Gateway refuses the client certificate (the TLS handshake fails).
    public bool RefuseClientCertificates { get; set; }

    /// Every connection since start, open or closed, oldest first.
    public IReadOnlyList<GatewaySession> Sessions
    {
        get
        {
            lock (_gatewayLock)
            {
                return _gatewayConnections.Select(connection => connection.Session).OfType<GatewaySession>().ToList();
            }
        }
    }

    /// The newest session that matches, once one does; TimeoutException after the timeout (default 30 s).
    public async Task<GatewaySession> WaitForSessionAsync(Func<GatewaySession, bool> predicate, TimeSpan? timeout = null)
    {
        using var expiry = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(30));
        while (true)
        {
            Task changed;
            lock (_gatewayLock)
            {
                changed = _gatewayChanged.Task;
            }

            var sessions = Sessions;
            if (sessions.LastOrDefault(predicate) is { } session)
            {
                return session;
            }

            try
            {
                await changed.WaitAsync(expiry.Token);
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException("No Gateway session matched; sessions: " +
                    string.Join("; ", sessions.Select(s => s with { Methods = [] })));
            }
        }
    }

    /// Sends a JSON-RPC notification (no id) to every open connection of the site; the number it was written to.
    public Task<int> SendToSiteAsync(string siteId, string method, object? parameters) =>
        SendAsync(c => c.Gateway.SiteId == siteId, method, parameters);

    /// actions: objects of {type, message, actionIdentifier, claimSuffix, providerId}.
    public Task<int> SendRemedyActionsOneOfAsync(string siteId, string groupId, string displayName, IEnumerable<object> actions) =>
        SendToSiteAsync(siteId, "remedy-actions-one-of", new { groupId, displayName, actions });

    public Task<int> SendDisplayMessageAsync(string siteId, string message, string actionIdentifier) =>
        SendToSiteAsync(siteId, "display-message", new { message, actionIdentifier });

    public Task<int> SendTokenRenewalAsync(string siteId, string tokenId, int timeLeft) =>
        SendToSiteAsync(siteId, "token-renewal-notification", new { id = tokenId, timeLeft });

    /// Also revokes the token id (see RevokeToken).
    public Task<int> SendTokenRevocationAsync(string siteId, string tokenId, string reason, int timeLeft)
    {
        RevokeToken(tokenId);
        return SendToSiteAsync(siteId, "token-revocation", new { id = tokenId, reason, timeLeft });
    }

    /// Ends the sessions of the site first, so that the next update-tokens is answered with code 0 (NoSession).
    public Task<int> SendSessionRemovedAsync(string siteId, string reason)
    {
        foreach (var connection in OpenConnections(c => c.Gateway.SiteId == siteId))
        {
            connection.RemoveSession();
        }

        return SendToSiteAsync(siteId, "session-removed", new { reason });
    }

    /// apps: appId -> app contract; sent as the named parameter "apps".
    public Task<int> SendAppUpdateAsync(string siteId, object apps) => SendToSiteAsync(siteId, "app-update", new { apps });

    public Task<int> SendLogsRequestAsync(string siteId, string id, string hostname) =>
        SendToSiteAsync(siteId, "send-logs", new { id, hostname });

    /// From now on a login/update-tokens with a token of this id ("jti") is answered with code 8 (claims) or 7.
    public void RevokeToken(string tokenId) => _revokedTokenIds[tokenId] = 0;

    /// Closes the TLS connections of the site (the client has to reconnect); the number closed.
    public int DisconnectSite(string siteId)
    {
        var connections = OpenConnections(c => c.Gateway.SiteId == siteId);
        foreach (var connection in connections)
        {
            connection.Close();
        }

        return connections.Count;
    }

    internal bool IsRevoked(string? tokenId) => tokenId is not null && _revokedTokenIds.ContainsKey(tokenId);

    /// The payload when this server signed the JWT, expired or not; else null.
    internal JsonObject? VerifyJwtSignature(string? jwt) => Jwt.Verify(jwt, _jwtSecret, checkExpiry: false);

    internal void GatewayChanged()
    {
        TaskCompletionSource changed;
        lock (_gatewayLock)
        {
            changed = _gatewayChanged;
            _gatewayChanged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        changed.TrySetResult();
    }

    internal int NextSessionId() => Interlocked.Increment(ref _nextSessionId);

    internal void HandshakeRefused(GatewayConnection connection)
    {
        lock (_gatewayLock)
        {
            _gatewayConnections.Remove(connection);
        }
    }

    /// Binds a listener per Gateway (port 0: the system picks one, which the entitlement tokens then carry).
    private void StartGateways()
    {
        for (var i = 0; i < _gateways.Count; i++)
        {
            var listener = new TcpListener(IPAddress.Loopback, _gateways[i].Port);
            listener.Start();
            var gateway = _gateways[i] with { Port = ((IPEndPoint)listener.LocalEndpoint).Port };
            _gateways[i] = gateway;
            _gatewayListeners.Add((listener, AcceptAsync(listener, gateway)));
        }
    }

    private async Task AcceptAsync(TcpListener listener, GatewayEndpoint gateway)
    {
        while (!_gatewayStop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_gatewayStop.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException
                or InvalidOperationException)
            {
                if (_gatewayStop.IsCancellationRequested)
                {
                    return;
                }

                continue;
            }

            var connection = new GatewayConnection(this, gateway, client);
            lock (_gatewayLock)
            {
                _gatewayConnections.Add(connection);
            }

            connection.Start(_gatewayStop.Token);
        }
    }

    private async Task StopGatewaysAsync()
    {
        await _gatewayStop.CancelAsync();
        _gatewayListeners.ForEach(gateway => gateway.Listener.Stop());
        await Task.WhenAll(_gatewayListeners.Select(gateway => gateway.Accepting));
        List<GatewayConnection> connections;
        lock (_gatewayLock)
        {
            connections = [.. _gatewayConnections];
        }

        connections.ForEach(connection => connection.Close());
        await Task.WhenAll(connections.Select(connection => connection.Running));
        _gatewayStop.Dispose();
    }

    private List<GatewayConnection> OpenConnections(Func<GatewayConnection, bool> predicate)
    {
        lock (_gatewayLock)
        {
            return _gatewayConnections.Where(c => c.Session is { Open: true } && predicate(c)).ToList();
        }
    }

    private async Task<int> SendAsync(Func<GatewayConnection, bool> predicate, string method, object? parameters)
    {
        var message = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["method"] = method,
            ["params"] = (parameters as JsonNode)?.DeepClone() ?? JsonSerializer.SerializeToNode(parameters, CollectiveConfig.JsonOptions),
        };
        var packet = GatewayConnection.JsonPacket(message);
        var sent = await Task.WhenAll(OpenConnections(predicate).Select(c => c.SendAsync(packet)));
        return sent.Count(ok => ok);
    }
}
