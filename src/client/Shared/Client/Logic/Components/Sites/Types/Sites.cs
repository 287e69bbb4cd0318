namespace Shared.Client.Logic.Components.Sites.Types;

/// The statuses of sites by site name.
public class Sites
{
    public Sites() : this(null)
    {
    }

    public Sites(Dictionary<string, SiteStatus>? statuses)
    {
        Statuses = statuses ?? new Dictionary<string, SiteStatus>();
    }

    public Dictionary<string, SiteStatus> Statuses { get; }
}
