/*
 * Turns a site's apps contract into client apps, one per dictionary entry, with the id taken from
 * the key. The site label is the short name, or the full site name when the short name is null or
 * empty.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps;

public static class ClientAppParser
{
    public static List<ClientApp> ParseSiteApps(string siteName, string shortName, AppsContract appsContract)
    {
        return appsContract.Apps.Select(pair => new ClientApp
        {
            Id = pair.Key,
            DisplayName = pair.Value.Name,
            SiteName = string.IsNullOrEmpty(shortName) ? siteName : shortName,
            Data = new ClientAppData { Uri = pair.Value.Url, Icon = pair.Value.Icon },
            Blocked = pair.Value.Blocked,
            Remedies = pair.Value.Remedies
        }).ToList();
    }
}
