/*
 * Sorts ConnectionStatus values into connected, logged-in and disconnected checks. Connected,
 * Updating and Suspended count as connected, and logged in also includes Connecting. Only Idle and
 * Disconnecting count as disconnected, so Connecting is neither connected nor disconnected.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public static class ConnectionStatusExtensions
    {
        public static bool IsConnected(this ConnectionStatus connectionStatus)
        {
            switch (connectionStatus)
            {
                case ConnectionStatus.Connected:
                case ConnectionStatus.Updating:
                case ConnectionStatus.Suspended:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
        {
            return connectionStatus.IsConnected() || connectionStatus == ConnectionStatus.Connecting;
        }

        public static bool IsDisconnected(this ConnectionStatus connectionStatus)
        {
            switch (connectionStatus)
            {
                case ConnectionStatus.Idle:
                case ConnectionStatus.Disconnecting:
                    return true;
            }

            return false;
        }
    }
}
