namespace Shared.Client.Logic.Components.ClientApps.Types;

/// The app shortcuts the user sees, from every site of the session.
public class AppShortcutStore
{
    public List<ClientApp> Shortcuts { get; } = new();

    public void Clear() => Shortcuts.Clear();
}
