/*
 * Builds the set of claims a client reports about its device and applies managed app config.
 * GetSystemClaims starts from the provider's custom claims. For service client types it adds
 * environment-variable claims, then adds fixed keys for admin state, version, OS, locale,
 * firewall, MACs, DNS suffixes, multi-user, IPs, client type and current user.
 * RenewAndMigrateClaims wraps those in a fresh token and copies only the keys in MigrateKeys from
 * the old one. GetOnDemandClaimValue maps a command string to one provider call.
 * ProcessManagedAppConfig stores a provisioned JSON config and may change the controller URL, and
 * ManagedAppConfigDeviceClaims later exposes that stored config's non-"ag_" entries as claims.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Environment = System.Environment;

namespace Shared.Client.DeviceClaims;
#nullable enable
public static class DeviceClaimCollector
{
    public static string ClaimPrefix = "EVSATIX_CLAIM_";
    public static string ManagedAppConfigMainKey = "ag_config";
    public static string ManagedAppConfigControllerUrl = "ag_url";
    public static string CurrentUser = "currentUser";
    /// <summary>
    /// Keys carried over from the previous token when claims are renewed; every other old claim is
    /// dropped.
    /// </summary>
    private static readonly List<string> MigrateKeys = new() { "reason" };
    private const string NameAdminClaim = "isUserAdmin";
    private const string NameClientVersion = "clientVersion";
    private const string NameOs = "os";
    private const string NameLocale = "language";
    private const string NameFirewallEnabled = "isFirewallEnabled";
    private const string NameMacAddresses = "macAddresses";
    private const string NameDnsSuffixes = "dnsSuffixes";
    private const string NameClientIps = "clientIPs";
    private const string NameMultiUser = "isMultiUser";
    private const string NameClientType = "clientType";

    /// <summary>
    /// True for Engine, Helper and EngineSaml. These types get environment-variable claims in
    /// GetSystemClaims, and DeviceClaimsHandler.CanRunDeviceScripts refuses device scripts for
    /// them.
    /// </summary>
    public static bool IsServiceType(this ClientType clientType)
    {
        return clientType is ClientType.Engine or ClientType.Helper or ClientType.EngineSaml;
    }

    public static ComparableDictionary GetSystemClaims(this ISystemInformationProvider systemInformationProvider,
        ClientType clientType)
    {
        // A null result from the provider becomes an empty dictionary, so the fixed claims below
        // are still added.
        var claims = systemInformationProvider.GetCustomClaims() ?? new Dictionary<string, object>();

        // Only service client types read the prefixed environment variables.
        if (clientType.IsServiceType())
        {
            IDictionary<string, string> variables = GetEnvironmentVariableClaims();
            foreach (var (key, val) in variables)
            {
                claims.Add(key, val);
            }
        }

        var isAdmin = systemInformationProvider.IsAdmin();
        claims.Add(NameAdminClaim, isAdmin);
        var clientVersion = systemInformationProvider.GetClientVersion();
        claims.Add(NameClientVersion, clientVersion);
        var osInformation = systemInformationProvider.OsInformation;
        claims.Add(NameOs, osInformation);
        var locale = systemInformationProvider.GetLocale();
        claims.Add(NameLocale, locale);
        var firewallEnabled = systemInformationProvider.IsFirewallEnabled();
        claims.Add(NameFirewallEnabled, firewallEnabled);
        var macAddresses = systemInformationProvider.GetMacAddresses();
        claims.Add(NameMacAddresses, macAddresses);
        // A failure while reading DNS suffixes only logs a warning, so the method still returns
        // the other claims, with no dnsSuffixes key at all.
        try
        {
            var dnsSuffixes = new ComparableList(systemInformationProvider.GetFilteredDnsSuffixes());
            claims.Add(NameDnsSuffixes, dnsSuffixes);
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to collect DNS suffixes: {e.Message}");
        }

        claims.Add(NameMultiUser, systemInformationProvider.IsMultiUser());
        // Helper and EngineSaml report an empty IP list; every other type enumerates network
        // interfaces.
        var clientIPs = clientType is ClientType.Helper or ClientType.EngineSaml ? new ComparableList() : GetClientIps();
        claims.Add(NameClientIps, clientIPs);
        claims.Add(NameClientType, clientType.ToString().ToLower());
        var user = systemInformationProvider.GetCurrentUser();
        // The currentUser key is omitted, not set to empty, when no user name is available.
        if (!string.IsNullOrEmpty(user))
        {
            claims.Add(CurrentUser, user);
        }

        return new ComparableDictionary(claims);
    }

    /// <summary>
    /// Returns the provider's answer, or null for an unrecognised command (including "runScript",
    /// which DeviceClaimsHandler handles itself) or any exception. A missing "path" or "name"
    /// parameter throws KeyNotFoundException, which is caught here. The handler skips null results,
    /// so such a claim is simply absent from the token.
    /// </summary>
    public static dynamic? GetOnDemandClaimValue(this IOnDemandClaimProvider onDemandClaimProvider,
        OnDemandClaimContract onDemandClaim)
    {
        try
        {
            switch (onDemandClaim.Command)
            {
                case "fileExists":
                    return onDemandClaimProvider.FileExists(onDemandClaim.Parameters["path"]);
                case "fileSize":
                    return onDemandClaimProvider.FileSize(onDemandClaim.Parameters["path"]);
                case "fileCreated":
                    return onDemandClaimProvider.FileCreated(onDemandClaim.Parameters["path"]);
                case "fileUpdated":
                    return onDemandClaimProvider.FileUpdated(onDemandClaim.Parameters["path"]);
                case "fileVersion":
                    return onDemandClaimProvider.FileVersion(onDemandClaim.Parameters["path"]);
                case "fileSha512":
                    return onDemandClaimProvider.FileSHA512(onDemandClaim.Parameters["path"]);
                case "processRunning":
                    return onDemandClaimProvider.ProcessRunning(onDemandClaim.Parameters["name"]);
                case "processList":
                    // Duplicate process names are removed before the list is wrapped.
                    return new ComparableList(onDemandClaimProvider.ProcessList().Distinct().ToList());
                case "serviceRunning":
                    return onDemandClaimProvider.ServiceRunning(onDemandClaim.Parameters["name"]);
                case "serviceList":
                    return onDemandClaimProvider.ServiceList();
                case "regExists":
                    return onDemandClaimProvider.RegExists(onDemandClaim.Parameters["path"]);
                case "regQuery":
                    return onDemandClaimProvider.RegQuery(onDemandClaim.Parameters["path"]);
            }
        }
        catch (Exception e)
        {
            Log.Warn(
                $"On-demand claim '{onDemandClaim.ClaimName}' retrieval failed with error. Reason: {e.Message}");
        }

        return null;
    }

    /// <summary>
    /// Builds a new token instead of editing the old one, so claims no longer reported vanish.
    /// DeviceClaimsHandler then compares old and new tokens to decide whether to raise an update.
    /// </summary>
    public static DeviceClaimsToken RenewAndMigrateClaims(this ISystemInformationProvider systemInformationProvider, DeviceClaimsToken oldToken,
        ClientType clientType)
    {
        var token = new DeviceClaimsToken();
        ComparableDictionary systemClaims = GetSystemClaims(systemInformationProvider, clientType);
        token.AddClaims(systemClaims);
        foreach (String key in MigrateKeys)
        {
            if (oldToken.Plain.TryGetValue(key, out dynamic? val))
            {
                token.AddClaim(key, val);
            }
        }

        return token;
    }

    /// <summary>
    /// Collects unicast addresses from interfaces that are up and not named like teredo. It
    /// excludes IPv6 link-local addresses, loopback addresses and 169.254.x.x IPv4 link-local
    /// addresses, then removes duplicates. On NetworkInformationException it logs and returns
    /// whatever was gathered before the failure, possibly nothing.
    /// </summary>
    private static ComparableList GetClientIps()
    {
        var clientIpAddresses = new List<string>();
        try
        {
            var nicInterfaces = NetworkInterface.GetAllNetworkInterfaces().Where(
                // Skip interfaces marked as down or as teredo (which usually are down and confuse windows platform).
                i => i.OperationalStatus is OperationalStatus.Up && !i.Name.ToLower().Contains("teredo"));
            foreach (var nicInterface in nicInterfaces)
            {
                clientIpAddresses.AddRange(nicInterface.GetIPProperties()
                    .UnicastAddresses.Where(ipInfo =>
                        !ipInfo.Address.IsIPv6LinkLocal && !IPAddress.IsLoopback(ipInfo.Address) &&
                        !ipInfo.Address.ToString().StartsWith("169.254."))
                    .Select(ipInfo => ipInfo.Address.ToString()));
            }
        }
        catch (NetworkInformationException e)
        {
            Log.Warn($"Unable to get client IPs for device claims: {e.GetMessage()}");
        }

        return new ComparableList(clientIpAddresses.Distinct().ToList());
    }

    /// <summary>
    /// Lists hardware addresses of non-loopback interfaces that have a non-empty address, without
    /// duplicates. PhysicalAddress.ToString gives hex digits with no separators. On
    /// NetworkInformationException an empty list is returned.
    /// </summary>
    public static ComparableList GetMacAddresses()
    {
        try
        {
            return new ComparableList(
                NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic =>
                        !String.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()) &&
                        nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(nic => nic.GetPhysicalAddress().ToString())
                    .Distinct());
        }
        catch (NetworkInformationException e)
        {
            Log.Warn($"Unable to collect Mac address for device claims: {e.GetMessage()}");
            return new ComparableList();
        }
    }

    /// <summary>
    /// Parses the stored config as a string-to-string JSON object and keeps only keys not starting
    /// with "ag_", since those (such as ag_url) configure the client itself. For example,
    /// {"ag_url":"x","site":"a"} yields {"site":"a"}. An empty config gives an empty dictionary;
    /// only FormatException is caught.
    /// </summary>
    public static Dictionary<string, dynamic> ManagedAppConfigDeviceClaims(this ISettingsManager settingsManager)
    {
        var managedConfig = new Dictionary<string, dynamic>();
        var appConfig = settingsManager.ManagedAppConfig;
        if (!string.IsNullOrEmpty(appConfig))
        {
            try
            {
                var claims = Serializer.ToObject<Dictionary<string, string>>(appConfig);
                foreach (var key in claims.Keys)
                {
                    if (!key.StartsWith("ag_", StringComparison.InvariantCulture))
                    {
                        managedConfig.Add(key, claims[key]);
                    }
                }
            }
            catch (FormatException e)
            {
                Log.Error($"Error while loading managed app config: {e}");
            }
        }

        return managedConfig;
    }

    /// <summary>
    /// Turns each environment variable named with ClaimPrefix into a camelCase claim key and keeps
    /// the variable's value. Non-string keys are skipped.
    /// </summary>
    public static IDictionary<string, string> GetEnvironmentVariableClaims()
    {
        TextInfo textInfo = CultureInfo.CurrentCulture.TextInfo;

        var result = new Dictionary<string, string>();
        foreach (var key in Environment.GetEnvironmentVariables().Keys)
        {
            if (key is not string { } keyString)
                continue;
            if (keyString.StartsWith(ClaimPrefix))
            {
                // Example: EVSATIX_CLAIM_DEVICE_OWNER becomes "device owner", then "Device Owner"
                // after title-casing, then "DeviceOwner", and finally "deviceOwner" once the first
                // letter is lowered.
                var claimName = keyString[ClaimPrefix.Length..^0].ToLower().Replace("_", " ");
                var titleCaseName = textInfo.ToTitleCase(claimName).Replace(" ", "");
                var claimKey = titleCaseName[0].ToString().ToLower() + titleCaseName[1..^0];
                result.Add(claimKey, Environment.GetEnvironmentVariable(keyString)!);
            }
        }

        return result;
    }

    /// <summary>
    /// Stores a provisioned config string and applies its ag_url entry. Any exception, such as bad
    /// JSON or a URI the Uri constructor rejects, is logged. Because the config is stored last, a
    /// failure leaves the previously stored config in place.
    /// </summary>
    public static void ProcessManagedAppConfig(this ISettingsManager settingsManager, string? provisionedConfig,
        bool enforced)
    {
        try
        {
            if (string.IsNullOrEmpty(provisionedConfig))
            {
                Log.Info("No managed app config found.");
                return;
            }

            Log.Info($"Loading managed app config: {provisionedConfig}");

            // Without enforced, an unchanged config is not reprocessed. Passing enforced makes the
            // controller URL be checked and applied again.
            if (!enforced && provisionedConfig == settingsManager.ManagedAppConfig)
            {
                return;
            }

            var managedAppConfig = Serializer.ToObject<Dictionary<string, string>>(provisionedConfig);
            var controllerUrl = managedAppConfig.GetValueOrDefault(ManagedAppConfigControllerUrl);
            if (!string.IsNullOrEmpty(controllerUrl))
            {
                Log.Info($"Loading managed controller url: {controllerUrl}");
                var controllerUri = new Uri(controllerUrl);
                // The controller URL is replaced only when it is well-formed and differs from the
                // current one.
                if (controllerUri.IsWellFormedOriginalString() && settingsManager.ControllerUrl != controllerUri)
                {
                    settingsManager.ControllerUrl = controllerUri;
                }
                else
                {
                    Log.Error($"Invalid controller url in app config: {controllerUrl}");
                }
            }

            if (settingsManager.ManagedAppConfig != provisionedConfig)
            {
                settingsManager.ManagedAppConfig = provisionedConfig;
            }
        }
        catch (Exception e)
        {
            Log.Error($"Invalid managed app config: {e}");
        }
    }
}
