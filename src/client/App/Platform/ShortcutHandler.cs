using System.Diagnostics;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.App.Platform;

/// A web shortcut goes to the UI as a web link; any other URL goes to the desktop's handler (xdg-open).
public class ShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    public bool HandleUrl(string uri)
    {
        if (Uri.TryCreate(uri, UriKind.Absolute, out var url) && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps))
        {
            WeblinkActivated?.Invoke(uri);
            return true;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo("xdg-open", [uri]) { UseShellExecute = false });
            return process != null;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Log.Warn($"Nothing can open '{uri}': {e.Message}");
            return false;
        }
    }
}
