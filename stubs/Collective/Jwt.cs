// Stand-in for the product's Controller and its Gateways, written from what the client's callers
// need; it is not a real product component. This file: tiny HS256 JWT helpers.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Collective;

internal static class Jwt
{
    private const string Header = """{"alg":"HS256","typ":"JWT"}""";

    public static string Sign(JsonObject payload, byte[] secret)
    {
        var signingInput = Base64UrlEncode(Encoding.UTF8.GetBytes(Header)) + "."
            + Base64UrlEncode(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        return signingInput + "." + Base64UrlEncode(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(signingInput)));
    }

    /// The payload when the signature is ours (HS256) and "exp", when present, has not passed (when checkExpiry);
    /// else null.
    public static JsonObject? Verify(string? jwt, byte[] secret, bool checkExpiry = true)
    {
        var parts = jwt?.Split('.');
        if (parts is not { Length: 3 } || ReadPart(parts[0]) is not { } header || Text(header["alg"]) != "HS256")
        {
            return null;
        }

        var expected = HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
        if (Base64UrlDecode(parts[2]) is not { } signature || !CryptographicOperations.FixedTimeEquals(signature, expected))
        {
            return null;
        }

        var payload = ReadPart(parts[1]);
        var exp = payload?["exp"] as JsonValue;
        if (checkExpiry && exp is not null && (!exp.TryGetValue<long>(out var expires) || expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
        {
            return null;
        }

        return payload;
    }

    /// The payload of a JWT whose signature is not checked (the client's alg "none" device claims token).
    public static JsonObject? DecodeUnverified(string? jwt)
    {
        var parts = jwt?.Split('.');
        return parts is { Length: 3 } ? ReadPart(parts[1]) : null;
    }

    /// The string value of a JSON node, or null when it is absent or not a string.
    public static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    public static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[]? Base64UrlDecode(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        base64 += new string('=', (4 - base64.Length % 4) % 4);
        try
        {
            return Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static JsonObject? ReadPart(string part)
    {
        try
        {
            return Base64UrlDecode(part) is { } bytes ? JsonNode.Parse(bytes) as JsonObject : null;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or ArgumentException)
        {
            return null;
        }
    }
}
