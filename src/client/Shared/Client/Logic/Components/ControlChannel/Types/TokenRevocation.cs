namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// A token is revoked in TimeLeft seconds.
public class TokenRevocation(string tokenId, string reason, int timeLeft)
{
    public string TokenId { get; } = tokenId;
    public string Reason { get; } = reason;
    /// <summary>
    /// Stored as given, including zero or negative values.
    /// </summary>
    public int TimeLeft { get; } = timeLeft;
}
