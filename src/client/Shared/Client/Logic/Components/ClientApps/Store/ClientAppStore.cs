/*
 * Looks up client apps by id, with every access under one lock; Replace swaps in a whole new
 * dictionary.
 */
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store;

/// The session's client apps by id, as the sites last sent them.
public class ClientAppStore
{
    private readonly object _lock = new();
    private Dictionary<string, ClientApp> _apps = new();

    public bool StoredAppExists(string id)
    {
        lock (_lock) return _apps.ContainsKey(id);
    }

    public ClientApp? Get(string id)
    {
        lock (_lock) return _apps.GetValueOrDefault(id);
    }

    public void Replace(IEnumerable<ClientApp> apps)
    {
        // When ids repeat, the last app with that id wins; two apps with id x keep the second one.
        lock (_lock) _apps = apps.GroupBy(app => app.Id).ToDictionary(group => group.Key, group => group.Last());
    }
}
