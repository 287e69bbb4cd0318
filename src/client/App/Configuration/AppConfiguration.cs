/*
 * Bundles six platform services from the primary constructor and exposes them as get-only
 * properties, so the logic can be built from one object.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.App.Configuration;

/// The platform's services the logic is built with.
public class AppConfiguration(
    ISettingsManager settingsManager,
    ISecureStorage secureStorage,
    IPlatformTools platformTools,
    ISystemInformationProvider systemInformationProvider,
    IOnDemandClaimProvider demandClaimProvider,
    IDeviceScriptHandler deviceScriptHandler)
{
    /// <summary>
    /// Each property is set once from its constructor argument and cannot be replaced; there is no
    /// null check, so a null argument is stored as null.
    /// </summary>
    public ISettingsManager SettingsManager { get; } = settingsManager;
    public ISecureStorage SecureStorage { get; } = secureStorage;
    public IPlatformTools PlatformTools { get; } = platformTools;
    public ISystemInformationProvider SystemInformationProvider { get; } = systemInformationProvider;
    public IOnDemandClaimProvider DemandClaimProvider { get; } = demandClaimProvider;
    public IDeviceScriptHandler DeviceScriptHandler { get; } = deviceScriptHandler;
}
