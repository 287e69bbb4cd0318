/*
 * Writes timestamped, level-filtered lines to standard error and, when FilePath is set, appends
 * them to a file. Every level method goes through Write, which drops lines below Level and holds
 * one lock while writing so lines from several threads do not interleave. Changing Level raises
 * OnLogLevelChanged with the new value.
 */
namespace Shared.Debug;

public delegate void LogLevelChangedDelegate(LogLevel logLevel);

public static class Log
{
    private static readonly object Lock = new();
    private static LogLevel _level = LogLevel.Info;

    public static event LogLevelChangedDelegate? OnLogLevelChanged;

    public static LogLevel Level
    {
        get => _level;
        set
        {
            // Setting the same level again raises no event.
            if (_level == value) return;
            _level = value;
            OnLogLevelChanged?.Invoke(value);
        }
    }

    /// The file every line is also written to; null writes to the console only.
    public static string? FilePath { get; set; }

    /// <summary>
    /// Lower enum values are more verbose, so debug output is on at Debug, Trace, Dump and Level2.
    /// </summary>
    public static bool IsDebugEnabled => Level <= LogLevel.Debug;
    public static bool IsTraceEnabled => Level <= LogLevel.Trace;

    public static void Dump(string? message) => Write(LogLevel.Dump, message);
    public static void Trace(string? message) => Write(LogLevel.Trace, message);
    public static void Debug(string? message) => Write(LogLevel.Debug, message);
    public static void Info(string? message) => Write(LogLevel.Info, message);
    public static void Warn(string? message) => Write(LogLevel.Warn, message);
    public static void Error(string? message) => Write(LogLevel.Error, message);
    public static void Fatal(string? message) => Write(LogLevel.Fatal, message);

    private static void Write(LogLevel level, string? message)
    {
        // For example, at Info a Debug line returns here while a Warn line is written.
        if (level < Level) return;
        // The line shows the local time to milliseconds, the upper-case level name and the managed
        // thread id.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] [{Environment.CurrentManagedThreadId}] {message}";
        lock (Lock)
        {
            Console.Error.WriteLine(line);
            if (FilePath == null) return;
            try
            {
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
            catch (IOException)
            {
                // The console still has the line.
            }
        }
    }
}
