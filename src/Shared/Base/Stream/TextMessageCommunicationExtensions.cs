/*
 * Exposes a text message channel as a named Stream for stream-based code.
 */
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

public static class TextMessageCommunicationExtensions
{
    public static System.IO.Stream AsStream(this ITextMessageCommunication communication, string name) => new TextMessageStream(communication, name);
}
