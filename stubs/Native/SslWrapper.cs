// Managed stand-in for the product's native "shim" library (the maker's TLS/VPN tunnel library, reached by
// P/Invoke in the product). It does the real work in managed code: the TLS tunnel to a Gateway over TCP with the
// VPN client certificate (base64 PKCS#12) and the server checked against the Controller's CA only, one packet per
// shim_write, zlib pack/unpack, the version string and the log callback. Left out: DTLS (.NET has no DTLS, so
// such a connect fails with ConnectionFailed), the SPA knock (ignored), CRL checks, the source-IP override and
// the multi-user-mode filter (it answers "no library", NO_DLL).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Ssl;

public static class SslWrapper
{
    public delegate void LogCallback(string text);

    public enum ShimLogLevel { Level2, Debug, Info, Warn, Error }

    public enum ShimMumResult { OK, NO_DLL, LOAD_FAILED }

    private const byte ZlibCompression = 2;
    // How long shim_connect waits for the Gateway's first record (READY) to see a refusal of the client certificate,
    // which TLS 1.3 reports only after the handshake.
    private static readonly TimeSpan FirstRecordWait = TimeSpan.FromSeconds(5);
    // OpenSSL's texts for the alerts a server sends when it refuses the client certificate.
    private static readonly Regex ClientCertificateAlert = new(
        @"alert (bad certificate|unknown ca|certificate (required|unknown|expired|revoked)|unsupported certificate)",
        RegexOptions.IgnoreCase);

    // FirstRecord is the zero-byte read begun by shim_connect.
    private sealed record Tunnel(TcpClient Tcp, SslStream Stream, Task FirstRecord)
    {
        public object WriteLock { get; } = new();
    }

    private static readonly ConcurrentDictionary<uint, Tunnel> _tunnels = new();
    private static int _lastHandle;
    private static int _spaLogged;
    private static LogCallback? _logCallback;
    private static ShimLogLevel _logLevel = ShimLogLevel.Info;

    public static void shim_set_log_callback(LogCallback callback, ShimLogLevel level) =>
        (_logLevel, _logCallback) = (level, callback);

    public static string shim_get_ssl_version() => $"managed SslStream stand-in, .NET {Environment.Version}";

    public static void shim_log_device(string msg) => Log.Warn(msg);

    public static ShimMumResult shim_mum_enable() => ShimMumResult.NO_DLL;

    public static void shim_mum_add_mapping(string ip) => Log.Debug($"SHIM: no multi-user mode, no mapping for {ip}");

    public static void shim_mum_remove_mapping() => Log.Debug("SHIM: no multi-user mode, no mapping to remove");

    /// Opens the TLS tunnel; returns its handle (0 on failure, with the reason in error). unknownFlag is always
    /// true at the call site and its meaning in the native library is not known: it is ignored, as are SPA and sourceIp.
    public static uint shim_connect(string siteName, string host, string ip, int port, int timeoutSec,
        bool unknownFlag, bool dtls, string p12, string ca, string? spaMode, string? spaName, string? spaKey,
        string? sourceIp, string clientVersion, out VpnDriverError error)
    {
        if (dtls)
            return Fail(out error, VpnErrorCode.ConnectionFailed, $"{siteName}: DTLS is not supported by the managed stand-in");
        if (spaMode != null && Interlocked.Exchange(ref _spaLogged, 1) == 0)
            Emit(ShimLogLevel.Warn, "SPA is not supported by the managed stand-in; connecting without the knock");

        X509Certificate2Collection caCerts;
        SslStreamCertificateContext clientCert;
        var unreadable = VpnErrorCode.BadCACertificate;
        try
        {
            caCerts = LoadCa(ca);
            unreadable = VpnErrorCode.BadClientCertificate;
            var certs = X509CertificateLoader.LoadPkcs12Collection(Convert.FromBase64String(p12), null);
            var leaf = certs.FirstOrDefault(c => c.HasPrivateKey) ?? throw new CryptographicException("no private key");
            clientCert = SslStreamCertificateContext.Create(leaf, certs, offline: true);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            return Fail(out error, unreadable, $"{siteName}: unreadable certificate: {e.Message}");
        }

        VpnDriverError? rejection = null;
        var options = new SslClientAuthenticationOptions
        {
            TargetHost = string.IsNullOrEmpty(host) ? ip : host,
            ClientCertificateContext = clientCert,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            RemoteCertificateValidationCallback = (_, cert, chain, errors) =>
                (rejection = CheckServer(cert, chain, errors, caCerts, !string.IsNullOrEmpty(host))) == null,
        };
        var target = string.IsNullOrEmpty(ip) ? host : ip;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(timeoutSec, 1)));
        var tcp = new TcpClient();
        SslStream? ssl = null;
        Task firstRecord;
        try
        {
            tcp.ConnectAsync(target, port, timeout.Token).AsTask().GetAwaiter().GetResult();
            ssl = new SslStream(tcp.GetStream());
            ssl.AuthenticateAsClientAsync(options, timeout.Token).GetAwaiter().GetResult();
            // A zero-byte read waits for the first record without consuming it; the reader takes the data.
            firstRecord = ssl.ReadAsync(Memory<byte>.Empty).AsTask();
            firstRecord.Wait(FirstRecordWait);
            // A server that refuses the client certificate without an alert closes right after the handshake.
            if (firstRecord.IsCompleted && tcp.Client.Poll(0, SelectMode.SelectRead) && tcp.Available == 0)
            {
                rejection = Error(VpnErrorCode.BadClientCertificate, "the server closed the connection after the handshake");
                throw new IOException(rejection.Value.Message);
            }
        }
        catch (Exception e)
        {
            ssl?.Dispose();
            tcp.Dispose();
            var failure = rejection ?? Classify(e);
            return Fail(out error, failure.VpnErrorCode, $"{siteName}: connection to {target}:{port} failed: {failure.Message}");
        }

        var handle = (uint)Interlocked.Increment(ref _lastHandle);
        _tunnels[handle] = new Tunnel(tcp, ssl, firstRecord);
        Emit(ShimLogLevel.Info, $"{siteName}: tunnel {handle} to {target}:{port} open ({ssl.SslProtocol}, client {clientVersion})");
        error = new VpnDriverError { VpnErrorCode = VpnErrorCode.None };
        return handle;
    }

    public static void shim_disconnect(uint tunnel)
    {
        if (!_tunnels.TryRemove(tunnel, out var t))
            return;
        t.Stream.Dispose();
        t.Tcp.Dispose();
        Emit(ShimLogLevel.Info, $"tunnel {tunnel} closed");
    }

    /// Writes buf[0..len) as one packet; returns len, or -1 on any failure.
    public static int shim_write(uint tunnel, byte[] buf, int len)
    {
        if (!_tunnels.TryGetValue(tunnel, out var t))
            return -1;
        try
        {
            lock (t.WriteLock)
            {
                t.Stream.Write(buf, 0, len);
                t.Stream.Flush();
            }
            return len;
        }
        catch (Exception e)
        {
            Emit(ShimLogLevel.Warn, $"write to tunnel {tunnel} failed: {e.Message}");
            return -1;
        }
    }

    /// For SdpProxyWrapper's reader: the tunnel's stream, once shim_connect's wait for the first record is over
    /// (a failure there shows again on the next read); null if there is no such tunnel.
    internal static Stream? GetTunnelStream(uint tunnel)
    {
        if (!_tunnels.TryGetValue(tunnel, out var t))
            return null;
        Task.WaitAny(t.FirstRecord);
        return t.Stream;
    }

    /// zlib-compresses src[0..srcLen) into dst[dstOffset..]; the length, or ≤0 (dst untouched) if it does not fit.
    public static int shim_pack(byte compression, byte[] src, int srcLen, byte[] dst, int dstOffset, int dstCapacity)
    {
        if (compression != ZlibCompression)
            return -1;
        using var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(src, 0, srcLen);
        var length = (int)packed.Length;
        if (length > dstCapacity || length > dst.Length - dstOffset)
            return 0;
        packed.GetBuffer().AsSpan(0, length).CopyTo(dst.AsSpan(dstOffset));
        return length;
    }

    /// Inflates src[srcOffset..+srcLen) into dst; the length, or <0 on bad data or when it exceeds dstCapacity.
    public static int shim_unpack(byte compression, byte[] src, int srcOffset, int srcLen, byte[] dst, int dstCapacity)
    {
        if (compression != ZlibCompression)
            return -1;
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(src, srcOffset, srcLen), CompressionMode.Decompress);
            var capacity = Math.Min(dstCapacity, dst.Length);
            int total = 0, read;
            while ((read = zlib.Read(dst, total, capacity - total)) > 0)
                total += read;
            return total == capacity && zlib.ReadByte() >= 0 ? -2 : total;
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException)
        {
            return -1;
        }
    }

    private static X509Certificate2Collection LoadCa(string ca)
    {
        var certs = new X509Certificate2Collection();
        if (ca.Contains("-----BEGIN", StringComparison.Ordinal))
            certs.ImportFromPem(ca);
        else
            certs.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(ca)));
        return certs.Count > 0 ? certs : throw new CryptographicException("no certificate in the CA text");
    }

    // Null when the server certificate chains to the Controller's CA (and names host, when connecting by name).
    private static VpnDriverError? CheckServer(X509Certificate? presented, X509Chain? presentedChain,
        SslPolicyErrors errors, X509Certificate2Collection caCerts, bool byName)
    {
        if (presented == null)
            return Error(VpnErrorCode.BadServerCertificate, "the server sent no certificate");
        if (byName && errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            return Error(VpnErrorCode.ServerNameError, "the server certificate does not name the host");
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(caCerts);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (presentedChain != null)
            chain.ChainPolicy.ExtraStore.AddRange(presentedChain.ChainPolicy.ExtraStore);
        var leaf = presented as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(presented.GetRawCertData());
        if (chain.Build(leaf))
            return null;
        const X509ChainStatusFlags leafFaults = X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.NotValidForUsage |
            X509ChainStatusFlags.InvalidExtension | X509ChainStatusFlags.HasNotSupportedCriticalExtension |
            X509ChainStatusFlags.InvalidBasicConstraints;
        var leafStatus = chain.ChainElements.Count == 0 ? default :
            chain.ChainElements[0].ChainElementStatus.Aggregate(default(X509ChainStatusFlags), (all, s) => all | s.Status);
        var text = string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()));
        return (leafStatus & leafFaults) != 0
            ? Error(VpnErrorCode.BadServerCertificate, $"bad server certificate: {text}")
            : Error(VpnErrorCode.BadCACertificate, $"the server certificate does not chain to the CA: {text}");
    }

    private static VpnDriverError Classify(Exception e)
    {
        if (e is AggregateException { InnerException: { } inner })
            e = inner;
        if (e is OperationCanceledException)
            return Error(VpnErrorCode.ConnectionFailed, "timed out");
        var text = e.Message;
        for (var i = e.InnerException; i != null; i = i.InnerException)
            text += " / " + i.Message;
        return ClientCertificateAlert.IsMatch(text)
            ? Error(VpnErrorCode.BadClientCertificate, $"the server refused the client certificate: {text}")
            : Error(VpnErrorCode.ConnectionFailed, text);
    }

    private static VpnDriverError Error(VpnErrorCode code, string message) =>
        new() { VpnErrorCode = code, Message = message };

    private static uint Fail(out VpnDriverError error, VpnErrorCode code, string message)
    {
        error = Error(code, message);
        Emit(ShimLogLevel.Info, $"{code}: {message}"); // the caller logs the failure itself
        return 0;
    }

    private static void Emit(ShimLogLevel level, string text)
    {
        var callback = _logCallback;
        if (callback != null)
        {
            if (level >= _logLevel)
                callback(text);
        }
        else if (level >= ShimLogLevel.Warn)
            Log.Warn($"SHIM: {text}");
        else
            Log.Debug($"SHIM: {text}");
    }
}
