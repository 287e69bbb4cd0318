namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// A token expires in TimeLeft seconds and should be renewed.
public class TokenRenewal(string tokenId, int timeLeft)
{
    public string TokenId { get; } = tokenId;
    /// <summary>
    /// Stored as given, including zero or negative values.
    /// </summary>
    public int TimeLeft { get; } = timeLeft;
}
