using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.App.Platform;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Proxy;

namespace Shared.Client.App;

/// The start: the platform classes of this machine and the logic built on them.
public static class Program
{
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
            idleLogic ?? new ClientIdleLogic(), () => versionUpdateLogic.Value, () => new ProxyVpnDriver(new NullProxyAutoConfig()));
    }
}
