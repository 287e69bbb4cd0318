/*
 * A remedy asking for a password, with the RemedyProperties naming the claim and provider it
 * answers.
 */
namespace Shared.Client.Logic.Components.UserAction.Types;

public class RemedyEnterPassword(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId)
    : RemedyConsumable(message, actionIdentifier, groupId)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
}
