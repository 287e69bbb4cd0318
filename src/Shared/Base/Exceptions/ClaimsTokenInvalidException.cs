namespace Shared.Base.Exceptions;

/// The gateway refused a token; TokenId names it.
public class ClaimsTokenInvalidException(string message, Exception innerException, string tokenId) : Exception(message, innerException)
{
    /// <summary>
    /// Kept apart from Message, so handlers can match the token without parsing text.
    /// </summary>
    public string TokenId { get; } = tokenId;
}
