/*
 * Opens a stream to a Unix domain socket path, and the stream owns the socket. A failed connect
 * disposes the socket and is rethrown as an IOException that names the path.
 */
using System.Net.Sockets;
using Shared.Service.Interfaces;

namespace Shared.Client.App.Platform;

/// Connects to a local service's Unix domain socket.
public class UnixSocketTextCommunicationFactory(string socketPath) : ITextCommunicationFactory
{
    public Stream Open()
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            socket.Connect(new UnixDomainSocketEndPoint(socketPath));
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch (SocketException e)
        {
            socket.Dispose();
            throw new IOException($"Cannot reach '{socketPath}': {e.Message}", e);
        }
    }
}
