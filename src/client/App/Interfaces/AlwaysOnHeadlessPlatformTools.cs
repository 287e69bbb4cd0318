/*
 * Headless platform tools whose run state depends only on Pause: the tools report running until
 * Pause is set to true, and ClearCookies does nothing.
 */
using Shared.Client.DeviceClaims;
using Shared.Communication.Hypertext;
using Shared.Debug;
using Shared.Utility.OsHandling;

namespace Shared.Client.App.Interfaces
{
    public class AlwaysOnHeadlessPlatformTools : IPlatformTools
    {
        public bool ShouldIBeRunning => !Pause;

        public void ClearCookies()
        {
        }

        public bool Pause { get; set; } = false;
    }
}
