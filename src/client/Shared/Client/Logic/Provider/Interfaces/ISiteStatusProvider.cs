using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

/// The session's site configuration and the statuses of its sites' tunnels.
public interface ISiteStatusProvider
{
    event Action<SiteConfig> OnSiteConfigUpdated;
    /// <summary>
    /// Null until a config exists; VpnDriverLogic syncs the driver only when it is non-null.
    /// </summary>
    SiteConfig? SiteConfig { get; }
    /// The statuses the driver reported last.
    Components.Sites.Types.Sites Sites { set; }
    /// <summary>
    /// While true, VpnDriverLogic ignores every driver event.
    /// </summary>
    bool Suspended { get; set; }
    bool ArePrerequisitesFulfilled();
    /// The gateways that went down since the last call.
    List<DisconnectedGateway> PopDisconnectedSites();
    void SetAllSitesDisconnected();
}
