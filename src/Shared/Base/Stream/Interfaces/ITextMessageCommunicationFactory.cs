namespace Shared.Base.Stream.Interfaces;

public interface ITextMessageCommunicationFactory
{
    /// The message channel of one site.
    ITextMessageCommunication Create(string siteId);
}
