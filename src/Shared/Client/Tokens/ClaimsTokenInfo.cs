/*
 * Claims read from a claims token; ToString prints the expiry in 'u' sortable form, empty when
 * null.
 */
namespace Shared.Client.Tokens;

public record ClaimsTokenInfo(string TokenId, string Username, string DistinguishedName, DateTime? ExpirationTime)
{
    public override string ToString() => $"Id: {TokenId}, Username: {Username}, DN: {DistinguishedName}, Expires: {ExpirationTime:u}";
}
