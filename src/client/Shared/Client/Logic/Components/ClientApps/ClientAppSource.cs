/*
 * Holds one site's app list. Assigning a new list raises OnClientAppsUpdated; changing the current
 * list in place raises nothing.
 */
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps;

/// The apps one site's gateway last sent.
public class ClientAppSource
{
    private List<ClientApp> _clientApps = new();

    public event System.Action? OnClientAppsUpdated;

    public List<ClientApp> ClientApps
    {
        get => _clientApps;
        set
        {
            _clientApps = value;
            OnClientAppsUpdated?.Invoke();
        }
    }
}
