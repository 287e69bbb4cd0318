using Shared.Debug;

namespace Shared.Utility.Thread;

/// Runs a long-lived body on its own named thread instead of the thread pool.
public static class LongThread
{
    public static LongThreadHandle Run(System.Action body, string name)
    {
        var thread = new System.Threading.Thread(() =>
        {
            try
            {
                body();
            }
            catch (Exception e)
            {
                Log.Error($"Thread '{name}' failed: {e}");
            }
        })
        {
            Name = name,
            IsBackground = true
        };
        thread.Start();
        return new LongThreadHandle(thread);
    }
}
