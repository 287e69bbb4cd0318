/*
 * Reports device facts for this Linux machine. The device id is read from or created in a file in
 * the data folder on first use and then cached. The OS name and version come from os-release and
 * are cached as well. Admin status, locale, firewall state, DNS suffixes and network interfaces
 * are read fresh on each call from the process environment, files under /etc and /proc, and .NET
 * networking APIs.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.App.Platform;

/// The device facts of this Linux machine.
public class SystemInformationProvider : ISystemInformationProvider
{
    /// <summary>
    /// Membership in either group makes a user count as admin.
    /// </summary>
    private static readonly string[] AdminGroups = ["sudo", "wheel"];
    private readonly Lazy<DeviceInfo> _deviceInfo;
    /// <summary>
    /// os-release is read at most once per instance.
    /// </summary>
    private readonly Lazy<Os> _os = new(ReadOs);

    public SystemInformationProvider(string dataFolder)
    {
        // The id file is touched only when DeviceInfo is first read.
        _deviceInfo = new Lazy<DeviceInfo>(() => ReadOrCreateDeviceInfo(dataFolder));
    }

    public DeviceInfo DeviceInfo => _deviceInfo.Value;
    public Os OsInformation => _os.Value;

    public Dictionary<string, object>? GetCustomClaims() => null;

    /// <summary>
    /// Matches only explicit group members. For a line "sudo:x:27:user1,user2", field 3 is split on
    /// commas and searched for the current user name. A user whose primary group is sudo but who is
    /// not listed there does not match.
    /// </summary>
    public bool IsAdmin() =>
        Environment.IsPrivilegedProcess || (File.Exists("/etc/group") && File.ReadLines("/etc/group")
            .Select(line => line.Split(':'))
            .Any(fields => fields.Length >= 4 && AdminGroups.Contains(fields[0]) && fields[3].Split(',').Contains(Environment.UserName)));

    public bool IsElevated() => Environment.IsPrivilegedProcess;

    /// <summary>
    /// Empty when no application version is available.
    /// </summary>
    public string GetClientVersion() => ApplicationVersion.Current()?.Version ?? "";

    public string GetLocale()
    {
        // The invariant culture has an empty name, which leads to the LANG fallback.
        if (!string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name)) return CultureInfo.CurrentCulture.Name;
        var lang = Environment.GetEnvironmentVariable("LANG")?.Split('.', '@')[0];
        // For example, LANG "de_DE.UTF-8" becomes "de-DE". An unset LANG, "C" or "POSIX" gives
        // "en-US".
        return string.IsNullOrEmpty(lang) || lang is "C" or "POSIX" ? "en-US" : lang.Replace('_', '-');
    }

    public bool IsFirewallEnabled()
    {
        try
        {
            // ufw counts as on only with a line ENABLED=yes, ignoring case and surrounding spaces.
            if (File.Exists("/etc/ufw/ufw.conf") &&
                File.ReadLines("/etc/ufw/ufw.conf").Any(line => line.Trim().Equals("ENABLED=yes", StringComparison.OrdinalIgnoreCase)))
                return true;
            // Any loaded iptables table name counts as an active firewall.
            if (File.Exists("/proc/net/ip_tables_names") && File.ReadAllText("/proc/net/ip_tables_names").Trim().Length > 0)
                return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Debug($"Firewall state partly unreadable: {e.Message}");
        }

        // Reached when neither check above succeeded, including after a read error. The mere
        // presence of the nftables config file then decides.
        return File.Exists("/etc/nftables.conf");
    }

    public ComparableList GetMacAddresses() => DeviceClaimCollector.GetMacAddresses();

    public IEnumerable<string> GetFilteredDnsSuffixes()
    {
        if (!File.Exists("/etc/resolv.conf")) return [];
        return File.ReadLines("/etc/resolv.conf")
            .Select(line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Where(fields => fields.Length > 1 && fields[0] is "search" or "domain")
            .SelectMany(fields => fields.Skip(1))
            .Distinct()
            .ToList();
    }

    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(nic =>
            nic.OperationalStatus == OperationalStatus.Up &&
            nic.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) &&
            !nic.Name.StartsWith("tun", StringComparison.Ordinal) && !nic.Name.StartsWith("wg", StringComparison.Ordinal));

    public bool IsMultiUser() => false;

    public string? GetCurrentUser() => Environment.UserName;

    public void SetWebInformation(string locale, string os, string deviceId, object browser)
    {
        Log.Debug($"Web client information is not used on Linux: locale '{locale}', os '{os}', device '{deviceId}', browser '{browser}'.");
    }

    private static DeviceInfo ReadOrCreateDeviceInfo(string dataFolder)
    {
        var path = Path.Combine(dataFolder, "device-id");
        try
        {
            // A stored id is reused only if it parses as a GUID. It is rewritten in the standard
            // lowercase form.
            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var stored))
                return new DeviceInfo(stored.ToString());
            var deviceId = Guid.NewGuid().ToString();
            Directory.CreateDirectory(dataFolder);
            File.WriteAllText(path, deviceId);
            Log.Info($"Created device id '{deviceId}' in '{path}'.");
            return new DeviceInfo(deviceId);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Unable to keep the device id in '{path}', using one that changes on restart: {e.Message}");
            // This id is new on every start, since it is never stored.
            return new DeviceInfo(Guid.NewGuid().ToString());
        }
    }

    private static Os ReadOs()
    {
        // /etc/os-release takes precedence over /usr/lib/os-release.
        var path = new[] { "/etc/os-release", "/usr/lib/os-release" }.FirstOrDefault(File.Exists);
        // Lines are split at the first '='. A repeated key keeps its last value, and surrounding
        // quotes are removed, so VERSION_ID="12" gives 12.
        var fields = path == null
            ? new Dictionary<string, string>()
            : File.ReadLines(path)
                .Select(line => line.Split('=', 2))
                .Where(pair => pair.Length == 2)
                .GroupBy(pair => pair[0].Trim())
                .ToDictionary(group => group.Key, group => group.Last()[1].Trim().Trim('"', '\''));
        // If a key is missing, .NET's OS description and version are used instead.
        return new Os(fields.GetValueOrDefault("NAME") ?? RuntimeInformation.OSDescription,
            fields.GetValueOrDefault("VERSION_ID") ?? Environment.OSVersion.Version.ToString());
    }
}
