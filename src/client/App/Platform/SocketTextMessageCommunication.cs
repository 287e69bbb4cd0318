/*
 * Wraps a connected socket as a text channel. Incoming messages are read one line at a time as
 * UTF-8. Outgoing text is written as UTF-8 exactly as given, with a semaphore so that concurrent
 * sends never interleave. Disposing shuts down both directions and closes the socket.
 */
using System.Net.Sockets;
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Client.App.Platform;

/// One local connection: a message is a line of text.
public class SocketTextMessageCommunication : ITextMessageCommunication, IDisposable
{
    private readonly Socket _socket;
    private readonly StreamReader _reader;
    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public SocketTextMessageCommunication(Socket socket)
    {
        _socket = socket;
        // The stream owns the socket, so disposing the stream, through the reader, also closes the
        // socket.
        _stream = new NetworkStream(socket, ownsSocket: true);
        _reader = new StreamReader(_stream, Encoding.UTF8);
    }

    /// <summary>
    /// ReadLine returns null at end of stream, and this becomes an IOException for the caller.
    /// </summary>
    public string ReadMessage() => _reader.ReadLine() ?? throw new IOException("The connection is closed.");

    public async Task<string> ReadMessageAsync() => await _reader.ReadLineAsync() ?? throw new IOException("The connection is closed.");

    /// <summary>
    /// Blocks the calling thread until the asynchronous send finishes.
    /// </summary>
    public void SendMessage(string message) => SendMessageAsync(message).GetAwaiter().GetResult();

    public async Task SendMessageAsync(string message)
    {
        await _writeLock.WaitAsync();
        try
        {
            // No line break is added here, so the message text must carry its own terminator for
            // the other side to read it as a line.
            await _stream.WriteAsync(Encoding.UTF8.GetBytes(message));
            await _stream.FlushAsync();
        }
        catch (ObjectDisposedException e)
        {
            throw new IOException("The connection is closed.", e);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void Dispose()
    {
        _socket.Shutdown(SocketShutdown.Both);
        // Disposing the reader also disposes the stream and the socket it owns.
        _reader.Dispose();
    }
}
