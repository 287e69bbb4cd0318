namespace Shared.Client.App.Interfaces;

/// The operating system's hooks: whether the client should run, pausing it, and the browser's cookies.
public interface IPlatformTools
{
    bool ShouldIBeRunning { get; }
    bool Pause { set; }
    void ClearCookies();
}
