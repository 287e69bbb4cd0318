/*
 * Classifies a token as valid, expiring or already expired.
 */
namespace Shared.Client.Tokens;

public enum TokenValidity
{
    Valid,
    Expiring,
    Expired
}
