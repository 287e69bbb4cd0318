namespace Shared.Proxy;

/// A host whose proxy settings the client does not manage: no proxy, and nothing is written.
public class NullProxyAutoConfig : IProxyAutoConfig
{
    public OsProxyConfig GetOsProxyConfig() => new();

    public void SetOsProxyConfig(OsProxyConfig config)
    {
    }
}
