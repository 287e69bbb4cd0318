namespace Shared.Debug;

/// Ordered from the most verbose level to the least verbose one.
public enum LogLevel
{
    Level2,
    Dump,
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Fatal
}
