/*
 * No-op platform tools: always reports running, ignores writes to Pause, and keeps ClearCookies
 * virtual so subclasses can add behaviour.
 */
namespace Shared.Client.App.Interfaces
{
    public class NullPlatformTools : IPlatformTools
    {
        public bool ShouldIBeRunning => true;

        public bool Pause
        {
            set
            {
            }
        }

        public virtual void ClearCookies()
        {
        }
    }
}
