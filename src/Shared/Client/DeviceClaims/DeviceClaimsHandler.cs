/*
 * Holds the current DeviceClaimsToken and rebuilds it on request. StartDeviceClaimsUpdate calls
 * UpdateDeviceClaims. Under a lock, that method renews system claims, adds on-demand claims and
 * device-script results, then profile and settings claims. It replaces the current token and
 * raises DeviceClaimsUpdated only when the new token differs from the old. Device scripts are
 * matched against checksums; missing ones are downloaded on a background task and run
 * asynchronously, with continuations writing their output into the token, and the handler waits up
 * to the run-script timeout for them. The script handler is cleaned up after every update attempt,
 * successful or not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.DeviceClaims;

public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
{
    /// <summary>
    /// Serialises rebuilds so two updates cannot interleave their renew, replace and compare steps.
    /// CleanUp and AddReasonClaim do not take this lock.
    /// </summary>
    private readonly object _deviceClaimLock = new();
    private readonly ClientType _clientType;
    private readonly Setup _setup;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly IOnDemandClaimProvider _onDemandClaimProvider;
    private readonly IDeviceScriptHandler _deviceScriptHandler;
    private readonly ISettingsManager _settingsManager;
    /// <summary>
    /// The stack trace is logged only for the first failed update of this instance; later failures
    /// log just the message.
    /// </summary>
    private bool _stacktracePrinted;

    public DeviceClaimsToken DeviceClaimsToken { get; private set; }

    public event Action? DeviceClaimsNeedUpdate;
    public event DeviceClaimsUpdated? DeviceClaimsUpdated;

    public DeviceClaimsHandler(Setup setup, AppConfiguration appConfig, ClientType clientType)
    {
        DeviceClaimsToken = new DeviceClaimsToken();
        _setup = setup;
        _systemInformationProvider = appConfig.SystemInformationProvider;
        _onDemandClaimProvider = appConfig.DemandClaimProvider;
        _deviceScriptHandler = appConfig.DeviceScriptHandler;
        _settingsManager = appConfig.SettingsManager;
        _clientType = clientType;
    }

    /// <summary>
    /// Swaps in an empty token without raising any event.
    /// </summary>
    public void CleanUp()
    {
        DeviceClaimsToken = new DeviceClaimsToken();
    }

    /// <summary>
    /// Edits the current token in place and always notifies, with no equality check.
    /// </summary>
    public void AddReasonClaim(string claimSuffix, string value)
    {
        DeviceClaimsToken.AddReasonClaim(claimSuffix, value);
        NotifyOnDeviceClaimsUpdated(DeviceClaimsToken);
    }

    /// <summary>
    /// The current token serves as the old token for comparison. Exceptions are logged rather than
    /// rethrown.
    /// </summary>
    public virtual void StartDeviceClaimsUpdate(List<OnDemandClaimContract>? onDemandClaims,
        List<DeviceScriptChecksumContract>? deviceScriptChecksums,
        Func<IEnumerable<string?>, List<DeviceScriptFileContract>>? downloadFunction)
    {
        try
        {
            UpdateDeviceClaims(DeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
        }
        catch (Exception exception)
        {
            Log.Error($"Device claim update failed '{exception.Message}'");
            if (!_stacktracePrinted)
            {
                Log.Error(exception.StackTrace);
                _stacktracePrinted = true;
            }
        }
        finally
        {
            // Runs even when the update failed, so script handler state never carries over to the
            // next update.
            _deviceScriptHandler.CleanUp();
        }
    }

    protected void UpdateDeviceClaims(DeviceClaimsToken oldDeviceClaimsToken, List<OnDemandClaimContract>? onDemandClaims,
        List<DeviceScriptChecksumContract>? deviceScriptChecksums, Func<IEnumerable<string?>, List<DeviceScriptFileContract>>? downloadFunction)
    {
        bool wasChanged;
        DeviceClaimsToken deviceClaimsToken;
        lock (_deviceClaimLock)
        {
            // A null old token is treated as empty, so any non-empty result counts as a change.
            oldDeviceClaimsToken ??= new DeviceClaimsToken();
            DeviceClaimsToken newToken = _systemInformationProvider.RenewAndMigrateClaims(oldDeviceClaimsToken, _clientType);
            deviceClaimsToken = RetrieveNewDeviceClaimsToken(newToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
            AddSpaKeyAndProfileClaims(deviceClaimsToken);
            deviceClaimsToken.AddClaim("PPModeEnabled", _settingsManager.ProtectionProfileMode);
            deviceClaimsToken.AddClaim("deviceScriptsDisabled", _settingsManager.AreScriptsDisabled);
            
            DeviceClaimsToken = deviceClaimsToken;
            // The new token is built from scratch, so an update that reproduces the same claims
            // raises no event.
            wasChanged = !oldDeviceClaimsToken.Equals(deviceClaimsToken);
        }

        // Subscribers are notified after the lock is released, so their handlers do not run while
        // rebuilds are blocked.
        if (wasChanged)
        {
            NotifyOnDeviceClaimsUpdated(deviceClaimsToken);
        }
    }

    /// <summary>
    /// Adds spaKey, using the profile's Spa name or the built-in config's name, and profileName
    /// when a profile is selected. profileHostnames lists the host of every profile and is an empty
    /// list when there is no setup.
    /// </summary>
    private void AddSpaKeyAndProfileClaims(DeviceClaimsToken token)
    {
        var profile = _setup?.SelectedProfile;
        if (profile != null)
        {
            string spaConfigName = profile.ControllerUrl.Spa != null ? profile.ControllerUrl.Spa.Name : SpaConfig.BuiltIn().Name;
            token.AddClaim("spaKey", spaConfigName);
            token.AddClaim("profileName", profile.Name);
        }

        token.AddClaim("profileHostnames", new ComparableList((_setup?.Profiles ?? new List<Logic.Components.Profiles.Profile>())
            .Select(profile => profile.ControllerUrl.Url.Host).ToList()));
    }

    /// <summary>
    /// Adds on-demand and script claims to the token it is given and returns that same token.
    /// </summary>
    private DeviceClaimsToken RetrieveNewDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken,
        List<OnDemandClaimContract>? onDemandClaims, List<DeviceScriptChecksumContract>? deviceScriptChecksums,
        Func<IEnumerable<string?>, List<DeviceScriptFileContract>>? downloadFunction)
    {
        bool scriptsAllowed = CanRunDeviceScripts();
        var activeDeviceScripts = new Dictionary<string, Task<string>>();
        // Scripts are prepared only when allowed and at least one checksum is given; otherwise
        // every runScript claim is skipped or logged as failed below.
        if (scriptsAllowed && deviceScriptChecksums is { Count: > 0 })
        {
            activeDeviceScripts = PrepareDeviceScripts(deviceScriptChecksums, downloadFunction);
        }

        var scriptTasks = new List<Task>();

        Log.Info("Processing on-demand claims.");
        var runScriptTimeout = _settingsManager.TimeoutSettings.RunScriptTimeout;
        foreach (var onDemandClaim in onDemandClaims ?? new List<OnDemandClaimContract>())
        {
            if (onDemandClaim.Command == "runScript")
            {
                string scriptName = onDemandClaim.Parameters["name"];
                if (!scriptsAllowed)
                {
                    Log.Info($"Skipping device script '{scriptName}' because Client is running in elevated mode or has device scripts disabled.");
                } 
                else if (!activeDeviceScripts.ContainsKey(scriptName))
                {
                    Log.Warn($"Failed to execute script '{scriptName}'.");
                }
                else
                {
                    var deviceScriptTasks = RunDeviceScript(deviceClaimsToken, runScriptTimeout, onDemandClaim, activeDeviceScripts, scriptName);
                    scriptTasks.AddRange(deviceScriptTasks);
                }
            }
            else
            {
                // Null values, from unknown commands or failed lookups, are not added as claims.
                dynamic? claimValue = _onDemandClaimProvider.GetOnDemandClaimValue(onDemandClaim);
                if (claimValue != null)
                {
                    deviceClaimsToken.AddClaim(onDemandClaim.ClaimName, claimValue);
                }
            }
        }

        // Timeout is in milliseconds. After a timeout a warning is logged and the token is
        // returned with whatever script results have been added so far.
        if (scriptTasks.Count > 0 &&
            !Task.WaitAll(scriptTasks.ToArray(), runScriptTimeout))
        {
            Log.Warn($"Not all on-demand device scripts are complete after {runScriptTimeout} milliseconds.");
        }

        return deviceClaimsToken;
    }

    /// <summary>
    /// False for service client types, for an elevated process, or when setup disables scripts. A
    /// null setup counts as not disabled.
    /// </summary>
    protected virtual bool CanRunDeviceScripts()
    {
        var areScriptsDisabled = _setup?.AreScriptsDisabled ?? false;
        return !_clientType.IsServiceType() && !_systemInformationProvider.IsElevated() && !areScriptsDisabled;
    }

    /// <summary>
    /// Passes the script's prepared task and optional "args" parameter to the script handler. A
    /// continuation on the default scheduler adds a non-empty result under the claim name; a failed
    /// script surfaces as AggregateException from Result and is logged. Returns a list holding that
    /// single continuation.
    /// </summary>
    private IEnumerable<Task> RunDeviceScript(DeviceClaimsToken deviceClaimsToken, int runScriptTimeout,
        OnDemandClaimContract onDemandClaim, Dictionary<string, Task<string>> scriptTasks, string scriptName)
    {
        var tasks = new List<Task>();
        onDemandClaim.Parameters.TryGetValue("args", out string? args);

        var runningScriptTask = _deviceScriptHandler.RunDeviceScriptAsync(scriptTasks[scriptName], args, runScriptTimeout);
        
        var resultTask = runningScriptTask.ContinueWith(task =>
        {
            try
            {
                string result = task.Result;
                if (!string.IsNullOrEmpty(result))
                {
                    deviceClaimsToken.AddClaim(onDemandClaim.ClaimName, result);
                }
            }
            catch (AggregateException exception)
            {
                Log.Warn($"Run script '{scriptName}' has failed. Reason: {exception.InnerException?.Message}");            }
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

        tasks.Add(resultTask);

        return tasks;
    }

    /// <summary>
    /// Runs the download on the thread pool and hands the pending download to SaveScriptsAsync.
    /// </summary>
    private Task CreateDownloadScriptsTaskAsync(Dictionary<string, string> scriptsToDownload,
        Func<IEnumerable<string?>, List<DeviceScriptFileContract>>? downloadFunction)
    {
        var downloadDeviceScriptsTask = Task.Run(() => downloadFunction.Invoke(scriptsToDownload.Keys));
        return _deviceScriptHandler.SaveScriptsAsync(downloadDeviceScriptsTask);
    }

    /// <summary>
    /// CheckScripts splits the checksums into scripts to download and scripts already found, both
    /// keyed by name. Each name maps to a task yielding the string CheckScripts stored for it.
    /// Found scripts get completed tasks; scripts being downloaded get a continuation of the save
    /// task. A name in neither map, or one that needs downloading when no downloadFunction is
    /// given, gets no entry, so its runScript claim logs a failure.
    /// </summary>
    private Dictionary<string, Task<string>> PrepareDeviceScripts(
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string?>, List<DeviceScriptFileContract>>? downloadFunction)
    {
        Task? downloadDeviceScriptsTask = null;
        Dictionary<string, string>? scriptsToDownload = _deviceScriptHandler.CheckScripts(deviceScriptChecksums, out Dictionary<string,string>? foundDeviceScripts);
        
        if (downloadFunction != null && scriptsToDownload.Count > 0)
        {
            // Tries to download the scripts in a separate thread
            Log.Info("Downloading device scripts: " + scriptsToDownload.Keys.ToArrayString());
            downloadDeviceScriptsTask = CreateDownloadScriptsTaskAsync(scriptsToDownload, downloadFunction);
        }

        var deviceScripts = new Dictionary<string, Task<string>>();
        foreach (var deviceScript in deviceScriptChecksums)
        {
            // Device Script needs to be downloaded
            if (scriptsToDownload.ContainsKey(deviceScript.Name) && downloadDeviceScriptsTask != null)
            {
                // With NotOnFaulted, a failed save cancels this continuation, so that script never
                // receives a value.
                deviceScripts.Add(deviceScript.Name, downloadDeviceScriptsTask.ContinueWith(task => scriptsToDownload[deviceScript.Name], CancellationToken.None, TaskContinuationOptions.NotOnFaulted, TaskScheduler.Default));
            }
            // Add the found scripts
            else if (foundDeviceScripts != null && foundDeviceScripts.ContainsKey(deviceScript.Name))
            {
                deviceScripts.Add(deviceScript.Name, Task.FromResult(foundDeviceScripts[deviceScript.Name]));
            }
        }

        return deviceScripts;
    }

    private void NotifyOnDeviceClaimsUpdated(DeviceClaimsToken deviceClaimsToken)
    {
        DeviceClaimsUpdated?.Invoke(deviceClaimsToken);
    }

    /// <summary>
    /// Raises DeviceClaimsNeedUpdate so subscribers can request a new claims update.
    /// </summary>
    protected void NotifyOnDeviceClaimsNeedUpdate()
    {
        DeviceClaimsNeedUpdate?.Invoke();
    }
}
