namespace Shared.Service.Interfaces;

/// Opens the connection to a local service, e.g. the VPN driver service.
public interface ITextCommunicationFactory
{
    /// Throws IOException when the service cannot be reached.
    System.IO.Stream Open();
}
