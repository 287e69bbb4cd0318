namespace Shared.Proxy;

/// Reads and writes the operating system's proxy settings.
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();
    void SetOsProxyConfig(OsProxyConfig config);
}
