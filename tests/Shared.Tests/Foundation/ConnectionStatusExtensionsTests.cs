/*
 * Checks each ConnectionStatus against its three classifications. In the table, Connected,
 * Updating and Suspended count as both connected and logged in, Connecting counts only as logged
 * in, and Idle and Disconnecting count only as disconnected.
 */
using Shared.Client.Logic.Components.Ui;
using Xunit;

namespace Shared.Tests.Foundation;

public class ConnectionStatusExtensionsTests
{
    [Theory]
    [InlineData(ConnectionStatus.Idle, false, false, true)]
    [InlineData(ConnectionStatus.Connecting, false, true, false)]
    [InlineData(ConnectionStatus.Connected, true, true, false)]
    [InlineData(ConnectionStatus.Updating, true, true, false)]
    [InlineData(ConnectionStatus.Suspended, true, true, false)]
    [InlineData(ConnectionStatus.Disconnecting, false, false, true)]
    public void ClassifiesEachStatus(ConnectionStatus status, bool connected, bool loggedIn, bool disconnected)
    {
        Assert.Equal(connected, status.IsConnected());
        Assert.Equal(loggedIn, status.IsLoggedIn());
        Assert.Equal(disconnected, status.IsDisconnected());
    }
}
