/*
 * Token id, allocated addresses and expiry read from an entitlement token's payload.
 */
namespace Shared.Client.Tokens;

public readonly record struct EntitlementTokenInfo(string TokenId, string? AllocatedIpv4, string? AllocatedIpv6, DateTime? ExpirationTime);
