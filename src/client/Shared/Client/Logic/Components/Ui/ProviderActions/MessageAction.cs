namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// A message the user reads and dismisses: a gateway's display message, or an app shortcut that cannot open here.
public class MessageAction(string? id, string? groupId, bool notSupported = false) : UserAction(id, groupId)
{
    public override bool NotSupported => notSupported;
}
