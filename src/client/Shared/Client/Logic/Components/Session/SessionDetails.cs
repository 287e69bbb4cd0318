using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Session;

/// What the UI shows of the current session besides its status.
public class SessionDetails
{
    public string? Username { get; set; }
    public bool ClaimsTokenExpired { get; set; }
    public bool Suspended { get; set; }
    public bool SuspendedByPolicy { get; set; }
    public bool PortalBannerShown { get; set; }
    public List<Site> Sites { get; set; } = new();
    public List<string> UnreachableSites { get; set; } = new();
}
