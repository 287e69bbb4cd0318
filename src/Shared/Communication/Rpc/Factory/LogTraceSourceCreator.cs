using System.Diagnostics;
using Shared.Debug;

namespace Shared.Communication.Rpc.Factory;

public static class LogTraceSourceCreator
{
    /// A trace source whose warnings and errors go to the log (debug level when debugging).
    public static TraceSource CreateDefaultTraceSource(string name)
    {
        var traceSource = new TraceSource(name, Log.IsDebugEnabled ? SourceLevels.Information : SourceLevels.Warning);
        traceSource.Listeners.Clear();
        traceSource.Listeners.Add(new LogTraceListener(name));
        return traceSource;
    }

    private sealed class LogTraceListener(string name) : TraceListener
    {
        public override void Write(string? message) => Log.Debug($"[{name}] {message}");

        public override void WriteLine(string? message) => Log.Debug($"[{name}] {message}");
    }
}
