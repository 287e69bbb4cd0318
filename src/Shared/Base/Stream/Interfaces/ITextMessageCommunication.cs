namespace Shared.Base.Stream.Interfaces;

/// A duplex channel of text messages: a read returns one whole message; a sent message ends with a newline.
public interface ITextMessageCommunication
{
    string ReadMessage();
    Task<string> ReadMessageAsync();
    void SendMessage(string message);
    Task SendMessageAsync(string message);
}
