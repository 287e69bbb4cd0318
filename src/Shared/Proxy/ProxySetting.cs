/*
 * One static proxy; OsProxyConfig builds "PROXY server:port" from it when it is enabled.
 */
namespace Shared.Proxy;

public class ProxySetting
{
    public bool IsEnabled { get; set; }
    public string Server { get; set; } = "";
    public int Port { get; set; }
}
