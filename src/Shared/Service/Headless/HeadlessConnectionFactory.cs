/*
 * Connects each accepted configurator connection to the parser and the UI handler. Create
 * registers the connection for state broadcasts, then reads on a background task. Each message is
 * parsed and applied, then answered with two lines: the JSON answer, then the current state. The
 * loop ends at the first exception, and the connection is then unregistered.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Configurator;

namespace Shared.Service.Headless;

/// Each configurator connection: its messages go to the parser, the answer and the state come back.
public class HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
{
    public IDisposable Create(ITextMessageCommunication communication)
    {
        // Registered before reading starts, so Update can send state lines to it while the first
        // message is awaited.
        serviceUiHandler.AddConnection(communication);
        var connection = new Connection(communication, serviceUiHandler);
        // Not awaited, so Create returns at once; the returned object only disposes the
        // communication.
        _ = Task.Run(() => connection.ReadAsync(configureParser));
        return connection;
    }

    private sealed class Connection(ITextMessageCommunication communication, ServiceUiHandler serviceUiHandler) : IDisposable
    {
        public async Task ReadAsync(ConfigureParser parser)
        {
            try
            {
                while (true)
                {
                    var result = parser.Parse(await communication.ReadMessageAsync());
                    serviceUiHandler.Apply(result);
                    // The answer line always comes before the state line for the same message.
                    await communication.SendMessageAsync(result.Answer + "\n");
                    await communication.SendMessageAsync(serviceUiHandler.State + "\n");
                }
            }
            catch (IOException)
            {
                // Any other exception also ends the loop without this log line, and the finally
                // block still unregisters the connection.
                Log.Info("The configurator disconnected.");
            }
            finally
            {
                serviceUiHandler.RemoveConnection(communication);
            }
        }

        public void Dispose() => (communication as IDisposable)?.Dispose();
    }
}
