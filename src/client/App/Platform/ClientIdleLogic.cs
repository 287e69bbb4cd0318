/*
 * Once per minute, asks loginctl for the current login session's idle hint and idle-since
 * timestamp. It turns them into idle seconds and hands that number to every session logic. A
 * missing session id, a non-idle hint, unparsable output or a missing loginctl all report 0 idle
 * seconds.
 */
using System.Diagnostics;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.App.Platform;

/// The user's idle time as logind reports it for the login session (IdleSinceHint); without logind the user counts as
/// active. Checked once a minute.
public class ClientIdleLogic : IClientIdleLogic
{
    private readonly RetryTimer _checkTimer = new(60, RetryTimer.Behavior.Inactive);

    public void Process(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        // Returns at once until the 60-second timer has run out, then restarts the timer before
        // doing the work.
        if (!_checkTimer.HasTimedOut(currentTime)) return;
        _checkTimer.RestartTimer(currentTime);
        var idleSeconds = IdleSeconds();
        // Iterates over a copy, so the list may change while the sessions are evaluated.
        foreach (var sessionLogic in sessionLogics.ToList())
        {
            sessionLogic.EvaluateIdleTimeout(idleSeconds, currentTime);
        }
    }

    private static int IdleSeconds()
    {
        var session = Environment.GetEnvironmentVariable("XDG_SESSION_ID");
        // Without XDG_SESSION_ID there is no session to ask, so the user counts as active.
        if (string.IsNullOrEmpty(session)) return 0;
        try
        {
            using var loginctl = System.Diagnostics.Process.Start(new ProcessStartInfo("loginctl", ["show-session", session, "-p", "IdleHint", "-p", "IdleSinceHint", "--value"])
                { RedirectStandardOutput = true })!;
            var lines = loginctl.StandardOutput.ReadToEnd().Split('\n');
            loginctl.WaitForExit();
            // The --value output holds IdleHint, then IdleSinceHint, each on its own line. The
            // user counts as idle only when the first line is "yes" and the timestamp is non-zero.
            if (lines.Length < 2 || lines[0] != "yes" || !long.TryParse(lines[1], out var since) || since == 0) return 0;
            // IdleSinceHint is in microseconds since the Unix epoch, so dividing by 1000 gives
            // milliseconds for FromUnixTimeMilliseconds.
            return (int)(DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(since / 1000)).TotalSeconds;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Process.Start throws Win32Exception when loginctl cannot be started, and that case
            // is treated as active.
            return 0;
        }
    }
}
