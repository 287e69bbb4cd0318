/*
 * Serves local connections on a Unix domain socket file in the given directory, or else the
 * current one. A background task accepts connections and passes each one to the callback as a
 * text-message communication. It stops when the socket fails or is disposed. Disposing the
 * returned handle closes the socket and deletes its file.
 */
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Client.App.Platform;

/// Listens on a Unix domain socket in the working directory.
public class UnixSocketServerCommunicationFactory(string socketName = "client.sock") : IServiceServerCommunicationFactory
{
    public IDisposable Listen(string? workingDirectory, Action<ITextMessageCommunication> onConnection)
    {
        var path = Path.Combine(workingDirectory ?? Directory.GetCurrentDirectory(), socketName);
        // A socket file left over from an earlier run would make Bind fail; File.Delete does
        // nothing when no file exists.
        File.Delete(path);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen(10);
        Log.Info($"Listening on '{path}'.");
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    onConnection(new SocketTextMessageCommunication(await listener.AcceptAsync()));
                }
                catch (Exception e) when (e is SocketException or ObjectDisposedException)
                {
                    return;
                }
            }
        });
        return new Listening(listener, path);
    }

    private sealed class Listening(Socket listener, string path) : IDisposable
    {
        public void Dispose()
        {
            listener.Dispose();
            File.Delete(path);
        }
    }
}
