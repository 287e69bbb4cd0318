/*
 * Wraps a started thread so a caller can block until it ends.
 */
namespace Shared.Utility.Thread;

public class LongThreadHandle
{
    private readonly System.Threading.Thread _thread;

    internal LongThreadHandle(System.Threading.Thread thread)
    {
        _thread = thread;
    }

    public void Wait() => _thread.Join();
}
