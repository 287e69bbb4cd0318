using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

/// Opens an app shortcut's URL on this device; a web link goes to the UI.
public interface IShortcutHandler
{
    /// <summary>
    /// Raised for web links, which the UI opens instead of the device.
    /// </summary>
    event WeblinkActivatedDelegate WeblinkActivated;
    /// False when nothing on this device can open the URL.
    bool HandleUrl(string uri);
}
