using Shared.Client.App;
using Shared.Client.App.Platform;
using Shared.Client.DeviceClaims;
using Shared.Utility.Thread;

namespace Shared.Tests.Ui;

/// The engine in UI mode as the program starts it, with its main UI connected and ready.
public sealed class RunningUi : IDisposable
{
    private readonly UiApp _app;
    private readonly LongThreadHandle _thread;

    public RunningUi(CollectiveFixture collective)
    {
        Collective = collective;
        // Built as the engine client type, on the same data folder the socket lives in.
        var logicFactory = Program.CreateLogicFactory(DataFolder, ClientType.Engine, out _, out _);
        _app = new UiApp(logicFactory, new UnixSocketServerCommunicationFactory(), DataFolder);
        _thread = LongThread.Run(_app.Run, "UI app");
        // The socket's file appears before the engine listens on it.
        UiConnection? main = null;
        ControllerClient.Eventually(() =>
        {
            // A refused connection means the engine is not listening yet, so the connect is
            // retried.
            try { main = Connect(); return true; }
            catch (System.Net.Sockets.SocketException) { return false; }
        });
        Main = main!;
        // The main UI reports ready, as a UI does after it connects.
        Main.Call("ready", false, null);
    }

    public CollectiveFixture Collective { get; }
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("shared-ui-").FullName;
    public string SocketPath => Path.Combine(DataFolder, "client.sock");
    public UiConnection Main { get; }

    /// True once the engine's logic has ended within the timeout.
    public bool EndsWithin(TimeSpan timeout) => Task.Run(_thread.Wait).Wait(timeout);

    public UiConnection Connect() => new(SocketPath);

    /// Adds the profile and signs in with its form, as a user does.
    public void SignIn(string username, string password, string provider = "local")
    {
        Main.Call("setProvidedUrl", Collective.ProfileUrl(provider: provider));
        // The credentials are sent only once the login form is in the model.
        Main.Model(m => UiConnection.Action(m, "AuthenticationLoginAction") != null);
        Main.Call("loginCredentials", username, password, false, false);
    }

    public void Dispose()
    {
        // The UI disconnects before the app is disposed, and the thread is waited for before the
        // folder is deleted.
        Main.Dispose();
        _app.Dispose();
        _thread.Wait();
        ControllerClient.DeleteFolder(DataFolder);
    }
}
