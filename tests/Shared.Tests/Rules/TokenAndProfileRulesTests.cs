/*
 * Pins the parsing rules of TokenParser and ProfileUrl and the equality of DeviceClaimsToken.
 * Malformed tokens raise the exception types their callers catch, and claims tokens compare by
 * content, even from two threads at once. Profile links need https and a 64-hex-digit fingerprint,
 * and they round-trip through Create and Parse.
 */
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Tokens;
using Xunit;

namespace Shared.Tests.Rules;

public class TokenAndProfileRulesTests
{
    [Fact]
    public void UnreadableTokensAreRefusedAsTheCallersExpect()
    {
        Assert.Throws<InvalidClaimsTokenException>(() => TokenParser.ParseClaimsToken("not-a-jwt"));
        // An input with three dot-separated parts still fails as a claims token, while the
        // entitlement parser reports the same input as a FormatException.
        Assert.Throws<InvalidClaimsTokenException>(() => TokenParser.ParseClaimsToken("e30.e30.sig"));
        Assert.Throws<FormatException>(() => TokenParser.ParseEntitlementToken("e30.e30.sig"));
        Assert.Null(TokenParser.CreateDeviceClaimsToken(null));
    }

    [Fact]
    public void DeviceClaimsCompareByValueAndKeepEveryReason()
    {
        var first = new DeviceClaimsToken();
        var second = new DeviceClaimsToken();
        foreach (var token in new[] { first, second })
        {
            token.AddClaim("os", new ComparableList(["Linux"]));
            token.AddReasonClaim("vpn", "travelling");
        }

        Assert.Equal(first, second);
        // A reason under a new key sits beside the first rather than replacing it, so the reason
        // dictionary ends with two entries and the tokens differ.
        second.AddReasonClaim("mail", "support case");
        Assert.NotEqual(first, second);
        Assert.Equal(2, ((Dictionary<string, object>)second.Plain["reason"]).Count);
    }

    [Fact]
    public void DeviceClaimsCompareBothWaysAtOnce()
    {
        var first = new DeviceClaimsToken();
        var second = new DeviceClaimsToken();
        first.AddClaim("os", "Linux");
        second.AddClaim("os", "Linux");

        // Each direction runs 100,000 Equals calls on its own task, so the two tokens are compared
        // against each other at the same time; the ten-second wait catches a comparison that never
        // returns.
        var comparisons = new[] { (first, second), (second, first) }
            .Select(pair => Task.Run(() => Enumerable.Range(0, 100_000).All(_ => pair.Item1.Equals(pair.Item2)))).ToArray();

        Assert.True(Task.WaitAll(comparisons, TimeSpan.FromSeconds(10)), "The comparisons did not finish.");
        Assert.All(comparisons, comparison => Assert.True(comparison.Result));
    }

    /// <summary>
    /// The three links fail on the http scheme, a missing fingerprint and a fingerprint that is too
    /// short.
    /// </summary>
    [Theory]
    [InlineData("http://controller.example.test/?fingerprint=" + Fingerprint)]
    [InlineData("https://controller.example.test/?provider=local")]
    [InlineData("https://controller.example.test/?fingerprint=abc")]
    public void ProfileLinksWithoutHttpsOrAFingerprintAreRefused(string url)
    {
        Assert.Throws<FormatException>(() => ProfileUrl.Parse(url));
    }

    [Fact]
    public void AProfileLinkNamesTheControllerItsCaAndItsProvider()
    {
        // Writes the fingerprint as 32 uppercase pairs joined by colons, starting 01:23:45, so the
        // parser must strip the colons and lowercase it back to Fingerprint.
        var colons = string.Join(":", Enumerable.Range(0, 32).Select(i => Fingerprint.Substring(i * 2, 2).ToUpperInvariant()));
        var profile = ProfileUrl.Parse($"https://controller.example.test:8443/path?fingerprint={colons}&provider=saml&type=Saml");

        // The path and query are dropped from the controller URL, while the port stays.
        Assert.Equal("https://controller.example.test:8443/", profile.ControllerUrl.ToString());
        Assert.Equal(Fingerprint, profile.CaFingerprint);
        Assert.IsType<Shared.Client.Logic.IdentityProviders.SamlProvider>(profile.IdentityProvider);
        // A link made by Create parses back to the same controller URL.
        Assert.Equal(profile.ControllerUrl.ToString(), ProfileUrl.Parse(ProfileUrl.Create(profile)).ControllerUrl.ToString());
    }

    private const string Fingerprint = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
}
