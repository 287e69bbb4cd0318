/*
 * Callback signatures for proxy site status changes with addresses, and for per-site
 * control-channel messages and errors.
 */
namespace Shared.Proxy;

public delegate void OnProxySiteStatusChangedDelegate(Client.Logic.Components.Sites.Types.Sites sites, string ip4, string ip6);

public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, object message);

public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);
