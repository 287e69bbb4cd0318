/*
 * Declares where the client reads facts about the device and its user, covering identity,
 * operating system, privileges, network settings, version and locale; SetWebInformation lets a
 * caller set locale, OS, device id and browser.
 */
using System.Net.NetworkInformation;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface ISystemInformationProvider
{
    DeviceInfo DeviceInfo { get; }
    Os OsInformation { get; }
    Dictionary<string, object>? GetCustomClaims();
    bool IsAdmin();
    bool IsElevated();
    string GetClientVersion();
    string GetLocale();
    bool IsFirewallEnabled();
    ComparableList GetMacAddresses();
    IEnumerable<string> GetFilteredDnsSuffixes();
    IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();
    bool IsMultiUser();
    string? GetCurrentUser();
    void SetWebInformation(string locale, string os, string deviceId, object browser);
}
