using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces;

/// The local endpoint that UIs and configurators connect to.
public interface IServiceServerCommunicationFactory
{
    /// Accepts connections in the working directory until disposed; each one goes to onConnection.
    IDisposable Listen(string? workingDirectory, Action<ITextMessageCommunication> onConnection);
}
