using System.Runtime.InteropServices;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.App.Platform;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Proxy;

namespace Shared.Client.App;

/// The start: the platform classes of this machine and the logic built on them.
public static class Program
{
    /// Program [data folder] [--service]: with --service the headless service, else the engine for a UI; both take
    /// their local connections on client.sock in the data folder.
    public static int Main(string[] args)
    {
        var service = args.Contains("--service");
        var dataFolder = args.FirstOrDefault(arg => !arg.StartsWith("--")) ??
                         Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zta-client");
        var logicFactory = CreateLogicFactory(dataFolder, service ? ClientType.Headless : ClientType.Engine, out var appConfiguration,
            out var configuratorManager);
        using var stop = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            logicFactory.StatusProvider.Shutdown();
        });
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            logicFactory.StatusProvider.Shutdown();
        };
        var server = new UnixSocketServerCommunicationFactory();
        if (!service)
        {
            using var uiApp = new UiApp(logicFactory, server, dataFolder);
            uiApp.Run();
            return 0;
        }

        using var serviceApp = new ServiceApp(logicFactory.StatusProvider, server, configuratorManager,
            appConfiguration.PlatformTools, logicFactory, dataFolder);
        serviceApp.StartService(blocking: true);
        return 0;
    }

    /// The VPN driver service when the settings name its socket, else the built-in proxy driver.
    private static Func<IVpnDriver> VpnDriverFactory(SettingsManager settings) => settings.VpnDriverSocket is { } socket
        ? () => new VpnDriverGeneric(new VpnDriverCommunication(new UnixSocketTextCommunicationFactory(socket)))
        : () => new ProxyVpnDriver(new NullProxyAutoConfig());

    /// The engine on the data folder: its platform layer, settings and logic.
    public static LogicFactory CreateLogicFactory(string dataFolder, ClientType clientType, out AppConfiguration appConfiguration,
        out IConfiguratorManager configuratorManager, IClientIdleLogic? idleLogic = null)
    {
        Directory.CreateDirectory(dataFolder);
        Log.FilePath = Path.Combine(dataFolder, "client.log");
        var settings = new SettingsManager(dataFolder);
        var secureStorage = new SecureStorage(dataFolder);
        appConfiguration = new AppConfiguration(settings, secureStorage, new AlwaysOnHeadlessPlatformTools(),
            new SystemInformationProvider(dataFolder), new OnDemandClaimProvider(), new DeviceScriptHandler(settings.ScriptsPath!));
        configuratorManager = new ConfiguratorManager(dataFolder, secureStorage, settings);
        var appSettings = new AppSettings(new Setup(secureStorage, settings))
        {
            ClientType = clientType,
            AutoStart = settings.AutoStart,
            AutoSaml = settings.AutoSaml,
            KeepCredentials = settings.KeepCredentials,
            PinCaching = settings.PinCaching,
            NoIntroMessage = settings.NoIntroMessage
        };
        // One client updates once: the sessions share the update logic.
        var versionUpdateLogic = new Lazy<LinuxVersionUpdateLogic>(() => new LinuxVersionUpdateLogic(settings, Path.Combine(dataFolder, "updates")));
        return new LogicFactory(appConfiguration, appSettings, configuratorManager, new ShortcutHandler(), new LogPackageHandler(dataFolder),
            idleLogic ?? new ClientIdleLogic(), () => versionUpdateLogic.Value, VpnDriverFactory(settings));
    }
}
