/*
 * Starts the business logic from Program.CreateLogicFactory on a temporary data folder, runs it on
 * its own thread and marks the status ready with auto-login off. The engine passes itself in as
 * the idle logic, so each Process call hands every session the UserSecondsIdle that a test sets.
 * Tests sign in through the pending login action and poll the connection status until it matches.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Shared.Utility.Thread;

namespace Shared.Tests.Sessions;

/// The engine as the program builds it on a data folder, its logic thread running.
public sealed class Engine : IDisposable, IClientIdleLogic
{
    private readonly LongThreadHandle _thread;

    public Engine(ClientType clientType = ClientType.Engine, string? vpnDriverSocket = null)
    {
        // The driver socket is written to settings.json before the logic factory is created on
        // that folder.
        if (vpnDriverSocket != null)
        {
            File.WriteAllText(Path.Combine(DataFolder, "settings.json"), new System.Text.Json.Nodes.JsonObject { ["VpnDriverSocket"] = vpnDriverSocket }.ToJsonString());
        }

        LogicFactory = Program.CreateLogicFactory(DataFolder, clientType, out _, out _, this);
        BusinessLogic = LogicFactory.CreateBusinessLogic(waitForReady: true);
        _thread = LongThread.Run(BusinessLogic.Start, "Business Logic");
        Status.Ready(new ReadyParams { AutoLogin = false });
    }

    public string DataFolder { get; } = Directory.CreateTempSubdirectory("shared-engine-").FullName;
    public LogicFactory LogicFactory { get; }
    public BusinessLogic BusinessLogic { get; }
    public StatusProvider Status => LogicFactory.StatusProvider;

    /// How long the user has been idle, as the OS would tell.
    public int UserSecondsIdle { get; set; }

    public T Pending<T>() where T : class => ControllerClient.Pending<T>(Status.GetPendingConsumerActions);

    public void SignIn(string username, string password, ConnectionStatus until = ConnectionStatus.Connected)
    {
        // Waits for the login form to be pending, fills and submits it, then waits for the given
        // status, which is Connected unless the caller expects another.
        var form = Pending<AuthenticationLoginAction>();
        (form.Username, form.Password) = (username, password);
        form.SubmitInput();
        Until(until);
    }

    public void Until(ConnectionStatus status) => ControllerClient.Eventually(() => Status.ConnectionStatus == status);

    public void Process(Time currentTime, List<ISessionLogic> sessionLogics) =>
        sessionLogics.ForEach(session => session.EvaluateIdleTimeout(UserSecondsIdle, currentTime));

    public void Dispose()
    {
        // Shutdown is requested first, and the logic thread is awaited before the logic is
        // disposed and the folder deleted.
        Status.Shutdown();
        _thread.Wait();
        BusinessLogic.Dispose();
        ControllerClient.DeleteFolder(DataFolder);
    }
}
