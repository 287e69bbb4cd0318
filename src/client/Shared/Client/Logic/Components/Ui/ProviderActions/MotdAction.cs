namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// The Controller's message of the day, dismissed by the user.
public class MotdAction() : UserAction(null, null);
