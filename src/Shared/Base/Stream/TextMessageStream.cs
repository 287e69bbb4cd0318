/*
 * Adapts a message channel to a byte stream for code that reads and writes streams. Reads take one
 * whole message at a time, add a newline, encode it as UTF-8, and hand the bytes out over as many
 * Read calls as the caller's buffer needs. The sync and async read paths share the same pending
 * buffer, so they can be mixed. Writes decode the bytes and split them after each newline, so each
 * line goes to the channel as its own message. Seeking, length and position throw
 * NotSupportedException.
 */
using System.Text;
using System.Text.RegularExpressions;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

/// A duplex stream over a text message channel: each message read is followed by a newline, and each message written
/// goes to the channel on its own (StreamJsonRpc's pipe may hand on several queued messages in one write).
public class TextMessageStream(ITextMessageCommunication communication, string name) : System.IO.Stream
{
    /// <summary>
    /// _pending holds the encoded current message and _pendingOffset counts the bytes already
    /// handed out; when the offset reaches the length, the next read fetches a new message.
    /// </summary>
    private byte[] _pending = [];
    private int _pendingOffset;

    public string Name { get; } = name;
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // A new message is fetched only once every byte of the previous one has been returned; a
        // 10-byte message read with count 4 takes three calls returning 4, 4 and 2.
        if (_pendingOffset >= _pending.Length)
        {
            string message;
            try
            {
                message = communication.ReadMessage();
            }
            catch (IOException)
            {
                // A failing or closed channel is reported as end of stream (0 bytes) rather than
                // as an error.
                return 0;
            }

            // The appended newline marks where the message ends for a line-based reader on the
            // other side.
            _pending = Encoding.UTF8.GetBytes(message + "\n");
            _pendingOffset = 0;
        }

        var length = Math.Min(count, _pending.Length - _pendingOffset);
        Array.Copy(_pending, _pendingOffset, buffer, offset, length);
        _pendingOffset += length;
        return length;
    }

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        return await ReadAsync(buffer.AsMemory(offset, count), cancellationToken);
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_pendingOffset >= _pending.Length)
        {
            string message;
            try
            {
                // WaitAsync ends the caller's wait on cancellation; it does not stop the channel
                // read itself.
                message = await communication.ReadMessageAsync().WaitAsync(cancellationToken);
            }
            catch (IOException)
            {
                return 0;
            }

            _pending = Encoding.UTF8.GetBytes(message + "\n");
            _pendingOffset = 0;
        }

        var length = Math.Min(buffer.Length, _pending.Length - _pendingOffset);
        _pending.AsMemory(_pendingOffset, length).CopyTo(buffer);
        _pendingOffset += length;
        return length;
    }

    /// <summary>
    /// The synchronous write blocks on the async path.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // The lookbehind split keeps each newline at the end of its piece: "a\nb\n" gives "a\n",
        // "b\n" and a trailing empty string, which the filter drops. A piece with no newline is
        // sent as it is.
        foreach (var message in Regex.Split(Encoding.UTF8.GetString(buffer.Span), "(?<=\n)").Where(message => message.Length > 0))
        {
            await communication.SendMessageAsync(message);
        }
    }

    /// <summary>
    /// Writes are sent at once and nothing is buffered, so flushing has nothing to do.
    /// </summary>
    public override void Flush()
    {
    }

    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();
}
