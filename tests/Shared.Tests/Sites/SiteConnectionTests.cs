using Collective;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Xunit;

namespace Shared.Tests.Sites;

public class SiteConnectionTests(CollectiveFixture collective) : IClassFixture<CollectiveFixture>
{
    private CollectiveServer Server => collective.Server;

    private static void Until(SiteSession session, Func<bool> condition) => ControllerClient.Eventually(condition, session.Tick);

    [Fact]
    public void EntitledSitesConnectAndTheirGatewaysAcceptTheLogin()
    {
        using var session = new SiteSession(collective);

        Until(session, () => session.AllSitesAre(SiteState.Connected));

        var claimsTokenId = session.Client.TokenProvider.ClaimsToken!.Info.TokenId;
        foreach (var site in new[] { "site-a", "site-b" })
        {
            var gateway = Server.Sessions.Last(s => s.SiteId == site && s.Open);
            Assert.True(gateway.LoggedIn);
            Assert.Equal(claimsTokenId, gateway.LastLogin!.ClaimsTokenId);
        }

        Assert.StartsWith("100.64.0.", session.Client.TokenProvider.GetEntitlementToken("Site A")!.TokenInfo.AllocatedIpv4);
    }

    [Fact]
    public async Task GatewaysRemediesTokenRenewalsAndAppsReachTheSession()
    {
        using var session = new SiteSession(collective);
        Until(session, () => session.AllSitesAre(SiteState.Connected));

        await Server.SendDisplayMessageAsync("site-a", "Patch your device", "notice-1");
        Until(session, () => session.ActionCenter.GetUserActionFromId("notice-1") is MessageAction { Message: "Patch your device" });

        var tokens = session.Client.TokenProvider;
        var entitlementTokenId = tokens.GetEntitlementToken("Site A")!.TokenInfo.TokenId;
        await Server.SendTokenRenewalAsync("site-a", entitlementTokenId, 60);
        Until(session, () => tokens.EntitlementTokensValidity == TokenValidity.Expiring);
        session.Client.ControllerApi.UpdateEntitlementTokens();
        var renewed = tokens.GetEntitlementToken("Site A")!.TokenInfo.TokenId;
        Until(session, () => Server.Sessions.Any(s => s.SiteId == "site-a" && s.LastUpdateTokens?.EntitlementTokenId == renewed && s.LastUpdateTokens.ErrorCode == null));

        Assert.Equal(1, await Server.SendAppUpdateAsync("site-b", new Dictionary<string, object> { ["wiki"] = new { name = "Wiki", url = "https://wiki.example.test/" } }));
        Until(session, () => session.SitesLogic.ClientAppSources.TryGetValue("Site B", out var source) &&
                             source.ClientApps.SingleOrDefault() is ClientApp { Id: "wiki", DisplayName: "Wiki" });
    }

    [Fact]
    public async Task ClosedTunnelsReconnectRevokedTokensAreRenewedAndARefusedCertificateIsRenewed()
    {
        using var session = new SiteSession(collective, "bob", "bob-password");
        Until(session, () => session.AllSitesAre(SiteState.Connected));
        var tokens = session.Client.TokenProvider;

        var firstConnection = Server.Sessions.Last(s => s.SiteId == "site-a" && s.Username == "bob" && s.Open).Id;
        Server.DisconnectSite("site-a");
        Until(session, () => Server.Sessions.Any(s => s.SiteId == "site-a" && s.Username == "bob" && s.Open && s.LoggedIn && s.Id > firstConnection));

        var revoked = tokens.GetEntitlementToken("Site B")!.TokenInfo.TokenId;
        await Server.SendTokenRevocationAsync("site-b", revoked, "policy changed", 0);
        Until(session, () => tokens.EntitlementTokensValidity == TokenValidity.Expired);
        session.Client.ControllerApi.UpdateEntitlementTokens();
        Until(session, () => Server.Sessions.Any(s => s.SiteId == "site-b" && s.Username == "bob" && s.Open &&
                                                       (s.LastUpdateTokens?.ErrorCode == null && s.LastUpdateTokens?.EntitlementTokenId != null && s.LastUpdateTokens.EntitlementTokenId != revoked
                                                        || s.LastLogin?.EntitlementTokenId != revoked && s.LoggedIn)));

        Server.RefuseClientCertificates = true;
        try
        {
            Server.DisconnectSite("site-a");
            Until(session, () => session.Client.CertificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert);
        }
        finally
        {
            Server.RefuseClientCertificates = false;
        }
    }

    [Fact]
    public void SuspendTakesTheSitesDownAndResumeBringsThemBack()
    {
        using var session = new SiteSession(collective);
        Until(session, () => session.AllSitesAre(SiteState.Connected));

        session.SiteStatusProvider.Suspended = true;
        session.Tick();
        Assert.True(session.AllSitesAre(SiteState.Disconnected));
        ControllerClient.Eventually(() => !Server.Sessions.Any(s => s.Username == "alice" && s.Open && s.OpenedAt > DateTimeOffset.MinValue && s.LoggedIn && IsOf(session, s)));

        session.SiteStatusProvider.Suspended = false;
        session.SiteStatusProvider.UpdateSiteConfig();
        Until(session, () => session.AllSitesAre(SiteState.Connected));
    }

    private static bool IsOf(SiteSession session, GatewaySession gateway) =>
        gateway.LastLogin?.ClaimsTokenId == session.Client.TokenProvider.ClaimsToken!.Info.TokenId;
}
