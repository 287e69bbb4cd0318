using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// Downloads a new client from the Controller's client-update URL and starts its installer.
public interface IVersionUpdateLogic
{
    event UpdateStateChangedDelegate UpdateStateChanged;
    bool TriggerVersionUpdate(string url, bool forceUpdate);
    bool HasPendingVersionUpdate();
    bool StartUpdating(out ErrorMessage errorMessage);
}
