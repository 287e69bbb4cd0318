/*
 * A remedy that only shows a message, turned into a MessageAction.
 */
namespace Shared.Client.Logic.Components.UserAction.Types;

public class RemedyDisplayMessage(string message, string actionIdentifier, string? groupId)
    : RemedyConsumable(message, actionIdentifier, groupId);
