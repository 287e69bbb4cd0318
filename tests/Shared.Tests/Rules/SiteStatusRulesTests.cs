/*
 * Checks that SiteStatusProvider reports a site list only when it differs from the last one read,
 * and that a gateway whose site turns disconnected is popped exactly once.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider;
using Xunit;

namespace Shared.Tests.Rules;

public class SiteStatusRulesTests
{
    /// <summary>
    /// One site, "Site A", with the given status text and gateway id.
    /// </summary>
    private static Shared.Client.Logic.Components.Sites.Types.Sites Statuses(string status, string? gateway = "gw-a") =>
        new(new Dictionary<string, SiteStatus> { ["Site A"] = new() { Status = status, GatewayId = gateway } });

    [Fact]
    public void OnlyChangesAreReportedAndAGatewayThatWentDownIsReportedOnce()
    {
        using var client = new ControllerClient();
        using var provider = new SiteStatusProvider(client.TokenProvider, client.CertificateProvider);

        provider.Sites = Statuses("connected");
        Assert.True(provider.GetSitesOnChange(out var changed));
        Assert.Equal(SiteState.Connected, changed.Statuses["Site A"].SiteState);
        provider.Sites = Statuses("connected");
        Assert.False(provider.GetSitesOnChange(out _));

        // The first pop takes the disconnected gateway, so the second returns nothing, and
        // prerequisites then count as unfulfilled.
        provider.Sites = Statuses("disconnected");
        Assert.Equal("gw-a", Assert.Single(provider.PopDisconnectedSites()).GatewayId);
        Assert.Empty(provider.PopDisconnectedSites());
        Assert.False(provider.ArePrerequisitesFulfilled());
    }
}
