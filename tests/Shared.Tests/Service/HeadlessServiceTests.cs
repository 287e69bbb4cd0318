/*
 * Runs the headless service as the program builds it, in a temporary data folder, and talks to it
 * over its Unix socket in newline-delimited JSON. The test sends a controller link with
 * credentials and waits for a Connected line. It then removes the link and waits for Idle with no
 * profile. Disposing the service must leave the controller with no open session for the user.
 */
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Shared.Client.App;
using Shared.Client.App.Platform;
using Shared.Client.DeviceClaims;
using Xunit;

namespace Shared.Tests.Service;

public class HeadlessServiceTests(CollectiveFixture collective) : IClassFixture<CollectiveFixture>
{
    /// The service as the program starts it with --service, and a configurator connected to its socket.
    private sealed class RunningService : IDisposable
    {
        private readonly string _dataFolder = Directory.CreateTempSubdirectory("shared-service-").FullName;
        /// <summary>
        /// Connected only after StartService, because the socket file in the data folder has to
        /// exist before a connect can succeed.
        /// </summary>
        private readonly Socket _socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        public RunningService()
        {
            var logicFactory = Program.CreateLogicFactory(_dataFolder, ClientType.Headless, out var appConfiguration, out var configuratorManager);
            App = new ServiceApp(logicFactory.StatusProvider, new UnixSocketServerCommunicationFactory(), configuratorManager,
                appConfiguration.PlatformTools, logicFactory, _dataFolder);
            App.StartService();
            _socket.Connect(new UnixDomainSocketEndPoint(Path.Combine(_dataFolder, "client.sock")));
            // One stream serves both directions; AutoFlush sends each written line at once, so the
            // service sees it without an explicit flush.
            var stream = new NetworkStream(_socket);
            (_reader, _writer) = (new StreamReader(stream), new StreamWriter(stream) { AutoFlush = true });
        }

        public ServiceApp App { get; }

        /// <summary>
        /// Serializes the anonymous object and parses it again, so each message goes out as one
        /// compact JSON line.
        /// </summary>
        public void Send(object message) => _writer.WriteLine(JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(message))!.ToJsonString());

        /// Reads the service's lines until one is the wanted state.
        public JsonObject WaitFor(string state, Func<JsonObject, bool>? also = null)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            while (true)
            {
                // Every ReadLineAsync shares the same 20-second token, so the whole wait is
                // bounded rather than each line, and a timeout throws instead of returning; lines
                // with any other state are skipped.
                var line = JsonNode.Parse(_reader.ReadLineAsync(timeout.Token).AsTask().GetAwaiter().GetResult()!)!.AsObject();
                if ((string?)line["state"] == state && (also?.Invoke(line) ?? true)) return line;
            }
        }

        public void Dispose()
        {
            // The socket is closed before the app is disposed, and the data folder is removed
            // last.
            _socket.Dispose();
            App.Dispose();
            ControllerClient.DeleteFolder(_dataFolder);
        }
    }

    [Fact]
    public void TheConfigurationConnectsTheSitesAndRemovingItSignsOutAndTheServiceStops()
    {
        var service = new RunningService();
        service.Send(new { controllerUrl = collective.ProfileUrl(), username = "bob", password = "bob-password" });
        Assert.Equal("office", (string?)service.WaitFor("Connected")["profile"]);
        Assert.Contains(collective.Server.Sessions, s => s.Username == "bob" && s.Open && s.LoggedIn);

        service.Send(new { remove = "controllerUrl" });
        service.WaitFor("Idle", line => line["profile"] == null);

        // Disposed by hand rather than through using, because the test then checks what the
        // controller sees once the service has stopped.
        service.Dispose();
        ControllerClient.Eventually(() => !collective.Server.Sessions.Any(s => s.Username == "bob" && s.Open));
    }
}
