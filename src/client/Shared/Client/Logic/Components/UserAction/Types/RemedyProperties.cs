/*
 * Names the claim suffix, provider id and display name that a remedy concerns; a provider id given
 * as a string is parsed to a Guid.
 */
namespace Shared.Client.Logic.Components.UserAction.Types;

/// Which claim a remedy satisfies, through which provider.
public class RemedyProperties
{
    public RemedyProperties(string claimSuffix, Guid providerId, string displayName)
    {
        ClaimSuffix = claimSuffix;
        ProviderId = providerId;
        DisplayName = displayName;
    }

    /// <summary>
    /// A null or empty provider id becomes Guid.Empty; any other string not in a Guid format makes
    /// new Guid throw FormatException.
    /// </summary>
    public RemedyProperties(string claimSuffix, string? providerId, string displayName)
        : this(claimSuffix, string.IsNullOrEmpty(providerId) ? Guid.Empty : new Guid(providerId), displayName)
    {
    }

    public string ClaimSuffix { get; }
    public Guid ProviderId { get; }
    public string DisplayName { get; }

    public override string ToString() => $"ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}, DisplayName: {DisplayName}";
}
