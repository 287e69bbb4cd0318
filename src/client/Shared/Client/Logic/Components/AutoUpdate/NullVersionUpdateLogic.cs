using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Never downloads, never reports a pending update and never raises UpdateStateChanged.
/// </summary>
public class NullVersionUpdateLogic : IVersionUpdateLogic
{
    public event UpdateStateChangedDelegate UpdateStateChanged;

    public bool TriggerVersionUpdate(string url, bool forceUpdate) => false;

    public bool HasPendingVersionUpdate() => false;

    public bool StartUpdating(out ErrorMessage errorMessage)
    {
        errorMessage = null;
        return false;
    }
}
