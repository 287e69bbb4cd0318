using Shared.Client.App.Connection;
using Shared.Client.Logic.Factory;
using Shared.Service;
using Shared.Service.Interfaces;

namespace Shared.Client.App;

/// The engine behind a UI: each local connection is a UI speaking Empower JSON-RPC; the first is the main one, and
/// losing it shuts the engine down unless a UI reconnects in time.
public class UiApp : ApplicationContext
{
    private readonly LiveAppHandler _liveAppHandler;
    private readonly ServiceListener _listener;

    public UiApp(LogicFactory logicFactory, IServiceServerCommunicationFactory communicationServerFactory, string? workingDirectory = null)
        : base(logicFactory)
    {
        var statusProvider = logicFactory.StatusProvider;
        _liveAppHandler = new LiveAppHandler(new EmpowerLiveAppFactory(statusProvider, isWeb: false), quitOnConnectionLost: true, statusProvider.Shutdown);
        _listener = new ServiceListener(communicationServerFactory, _liveAppHandler.CreateLiveApp, workingDirectory);
    }

    /// Runs until the UI quits or is gone.
    public void Run()
    {
        _listener.Start();
        StartBusinessLogic();
        WaitForBusinessLogicThread();
    }

    public override void Dispose()
    {
        ShutdownBusinessLogic();
        _listener.Dispose();
        _liveAppHandler.Dispose(killConnections: true);
        base.Dispose();
    }
}
