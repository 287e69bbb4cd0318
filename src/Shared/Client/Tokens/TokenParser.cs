/*
 * Decodes the payload of Controller JWTs into client token objects without checking signatures,
 * and writes the client's own unsigned device-claims JWT. Both parse methods share ReadPayload.
 * Claims tokens report every caught failure as InvalidClaimsTokenException, while entitlement
 * tokens wrap the caught library exceptions in FormatException and let FormatException from
 * ReadPayload or Required pass through unwrapped.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// Reads the JWTs the Controller sends (their signatures are the Controller's and gateways' business) and builds the
/// device-claims token, which the client itself creates and so is unsigned.
public static class TokenParser
{
    public static ClaimsToken ParseClaimsToken(string jwt)
    {
        try
        {
            var payload = ReadPayload(jwt);
            // jti, username and dn must be present as strings: a missing one throws
            // FormatException in Required, and a non-string one throws InvalidOperationException
            // from the cast; the catch below turns both into InvalidClaimsTokenException.
            return new ClaimsToken(jwt, new ClaimsTokenInfo(Required(payload, "jti"), Required(payload, "username"),
                Required(payload, "dn"), ReadExpiration(payload)));
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException or NullReferenceException or JsonException)
        {
            throw new InvalidClaimsTokenException($"Invalid claims token: {e.Message}");
        }
    }

    /// Throws FormatException when the token cannot be read.
    public static EntitlementToken ParseEntitlementToken(string jwt)
    {
        try
        {
            var payload = ReadPayload(jwt);
            // A missing 'site' claim makes ToJsonString run on null and throw
            // NullReferenceException, which the catch reports as FormatException.
            var siteInfo = payload["site"]!.ToJsonString().ToObject<SiteInfo>()!;
            // A missing 'entitlements' claim gives an empty list rather than an error.
            var entitlements = payload["entitlements"]?.ToJsonString().ToObject<List<Entitlement>>() ?? new List<Entitlement>();
            var tokenInfo = new EntitlementTokenInfo(Required(payload, "jti"), (string?)payload["allocatedIpv4"],
                (string?)payload["allocatedIpv6"], ReadExpiration(payload));
            return new EntitlementToken(jwt, siteInfo, tokenInfo,
                new SiteEntitlements { SiteName = siteInfo.Name, Entitlements = entitlements });
        }
        catch (Exception e) when (e is InvalidOperationException or NullReferenceException or JsonException)
        {
            // The original exception is kept as the inner exception.
            throw new FormatException($"Invalid entitlement token: {e.Message}", e);
        }
    }

    public static string? CreateDeviceClaimsToken(DeviceClaimsToken? deviceClaimsToken)
    {
        if (deviceClaimsToken == null) return null;
        // The header declares no signature algorithm, matching the empty third part below.
        var header = Base64UrlEncode("{\"alg\":\"none\",\"typ\":\"JWT\"}");
        var payload = Base64UrlEncode(new Dictionary<string, object> { ["claims"] = deviceClaimsToken.Plain }.ToJson());
        // The trailing dot keeps the three-part shape that ReadPayload checks for.
        return $"{header}.{payload}.";
    }

    /// The claims of a JWT, unverified; throws FormatException when it is not one.
    public static JsonObject ReadPayload(string jwt)
    {
        var parts = jwt.Split('.');
        if (parts.Length != 3)
        {
            throw new FormatException("A JWT has three parts.");
        }

        // Turns base64url into base64: '-' and '_' become '+' and '/', then '=' pads to a multiple
        // of four. For example, length 10 gets (4 - 10 % 4) % 4 = 2 characters of padding and
        // length 12 gets none.
        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        // A payload that is JSON but not an object fails in AsObject with
        // InvalidOperationException, which both parse methods catch.
        return JsonNode.Parse(Convert.FromBase64String(payload))!.AsObject();
    }

    private static string Required(JsonObject payload, string name) =>
        (string?)payload[name] ?? throw new FormatException($"The token has no '{name}'.");

    private static DateTime? ReadExpiration(JsonObject payload)
    {
        // exp is read as Unix seconds and converted to local time; for example, 3600 is one hour
        // after the Unix epoch. No exp gives null.
        return payload["exp"] is { } exp ? DateTimeOffset.FromUnixTimeSeconds((long)exp).LocalDateTime : null;
    }

    private static string Base64UrlEncode(string text)
    {
        // Base64url without padding, the reverse of ReadPayload's decoding.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
