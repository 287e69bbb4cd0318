/*
 * Builds the long-lived logic once in the constructor: a SessionCollection from the setup, the
 * SetupLogic, the StatusProvider and the SessionLogicFactory that later makes each session.
 * CreateBusinessLogic then wires a new SessionCollectionLogic into the StatusProvider and returns
 * a BusinessLogic holding the setup, the status provider, the session collection logic and the
 * loop wait.
 */
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Factory;

/// The composition of the logic: the setup, the sessions and the one StatusProvider the UI or the service reads.
public class LogicFactory
{
    private readonly AppConfiguration _appConfiguration;
    private readonly SessionCollection _sessionCollection;
    private readonly SessionLogicFactory _sessionLogicFactory;
    private readonly IClientIdleLogic _idleLogic;
    /// <summary>
    /// Passed unchanged to every BusinessLogic; the constructor default is 100.
    /// </summary>
    private readonly int _processLoopWait;

    public LogicFactory(AppConfiguration appConfiguration, AppSettings appSettings, IConfiguratorManager configuratorManager,
        IShortcutHandler shortcutHandler, LogPackageHandler logPackageHandler, IClientIdleLogic idleLogic,
        Func<IVersionUpdateLogic> versionUpdateLogicFactory, Func<IVpnDriver> vpnDriverFactory, int processLoopWait = 100)
    {
        _appConfiguration = appConfiguration;
        _idleLogic = idleLogic;
        _processLoopWait = processLoopWait;
        // SetupLogic and StatusProvider share this one SessionCollection, and so does every
        // SessionCollectionLogic created later.
        _sessionCollection = new SessionCollection(appSettings.Setup);
        SetupLogic = new SetupLogic(appSettings.Setup, _sessionCollection, appConfiguration.SecureStorage, appConfiguration.SettingsManager);
        StatusProvider = new StatusProvider(SetupLogic, logPackageHandler, appConfiguration.SettingsManager, appConfiguration.SecureStorage,
            appConfiguration.SystemInformationProvider, appSettings, _sessionCollection);
        // StatusProvider must already exist here because the session factory is given it.
        _sessionLogicFactory = new SessionLogicFactory(appConfiguration, appSettings, configuratorManager, shortcutHandler, logPackageHandler,
            versionUpdateLogicFactory, vpnDriverFactory, StatusProvider);
    }

    public StatusProvider StatusProvider { get; }

    public SetupLogic SetupLogic { get; }

    public Os OsInformation => _appConfiguration.SystemInformationProvider.OsInformation;

    public BusinessLogic CreateBusinessLogic(bool waitForReady)
    {
        // Each call creates a new SessionCollectionLogic and overwrites
        // StatusProvider.SessionCollectionLogic, so the StatusProvider follows the latest
        // BusinessLogic.
        var sessionCollectionLogic = new SessionCollectionLogic(_sessionLogicFactory, _sessionCollection, _idleLogic);
        StatusProvider.SessionCollectionLogic = sessionCollectionLogic;
        return new BusinessLogic(SetupLogic, StatusProvider, sessionCollectionLogic, _processLoopWait, waitForReady);
    }
}
