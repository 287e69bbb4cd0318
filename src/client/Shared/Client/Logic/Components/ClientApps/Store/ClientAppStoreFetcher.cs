using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Store;

/// Reads one app again at each call, so that updates from its site are seen.
public class ClientAppStoreFetcher(string id, ClientAppStore store)
{
    public ClientApp GetClientApp() => store.Get(id) ?? throw new MissingIdException($"Client app '{id}' is no longer available.");
}
