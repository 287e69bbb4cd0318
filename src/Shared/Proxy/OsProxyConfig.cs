using Shared.Debug;

namespace Shared.Proxy;

/// The operating system's (or user's) proxy settings.
public class OsProxyConfig
{
    private static readonly HttpClient PacClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    public string AutoConfigUrl { get; set; } = "";
    public bool IsAutoConfigUrlEnabled { get; set; }
    public ProxySetting HttpProxy { get; set; } = new();
    public int TotalProxies => HttpProxy.IsEnabled ? 1 : 0;
    /// Hosts that bypass the proxy, ';'-separated.
    public string? ProxyOverride { get; set; }

    /// The PAC script of these settings: the one at the auto-config URL, else one built from the static proxy.
    public string GetProxyAutoConfigScript()
    {
        if (IsAutoConfigUrlEnabled && !string.IsNullOrEmpty(AutoConfigUrl))
        {
            try
            {
                return PacClient.GetStringAsync(AutoConfigUrl).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                Log.Warn($"Could not read the PAC script at '{AutoConfigUrl}': {e.Message}");
                return "";
            }
        }

        var target = HttpProxy.IsEnabled ? $"PROXY {HttpProxy.Server}:{HttpProxy.Port}" : "DIRECT";
        return $"function FindProxyForURL(url, host) {{ return \"{target}\"; }}";
    }
}
