namespace Shared.Client.Logic;

/// <summary>
/// Units differ: the script timeout is in milliseconds, the others are in seconds.
/// </summary>
public class TimeoutSettings
{
    /// How long a device script may run, in milliseconds.
    public int RunScriptTimeout { get; set; } = 10_000;
    /// How long a session may stay connecting before it reports a problem, in seconds.
    public int ConnectingStatusTimeout { get; set; } = 60;
    /// Connection timeout towards the Controller, in seconds.
    public int ControllerConnectionTimeout { get; set; } = 30;
}
