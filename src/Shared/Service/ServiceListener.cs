/*
 * Starts a local server and keeps one disposable per accepted connection. Disposing the listener
 * then disposes the server and every connection accepted so far.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// Accepts the local connections and hands each one to its connection factory; the connections end with the listener.
public class ServiceListener(IServiceServerCommunicationFactory serverFactory, Func<ITextMessageCommunication, IDisposable> createConnection,
    string? workingDirectory) : IDisposable
{
    private readonly List<IDisposable> _connections = new();
    private IDisposable? _server;

    /// <summary>
    /// Uses HeadlessConnectionFactory.Create as the per-connection callback.
    /// </summary>
    public ServiceListener(IServiceServerCommunicationFactory serverFactory, HeadlessConnectionFactory connectionFactory, string? workingDirectory)
        : this(serverFactory, connectionFactory.Create, workingDirectory)
    {
    }

    public void Start()
    {
        _server = serverFactory.Listen(workingDirectory, communication =>
        {
            Log.Info("A local connection was accepted.");
            var connection = createConnection(communication);
            // The lock guards the list against Dispose running while the accept callback adds to
            // it.
            lock (_connections) _connections.Add(connection);
        });
    }

    public void Dispose()
    {
        _server?.Dispose();
        lock (_connections)
        {
            _connections.ForEach(connection => connection.Dispose());
            _connections.Clear();
        }
    }
}
