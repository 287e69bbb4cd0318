/*
 * Watches the device's usable IP addresses and DNS suffixes on a timer, and raises events when
 * either changes. Initialize stores the first set of (lowercased adapter description, address)
 * pairs. Each Process call that gets past the timer compares a fresh set with the stored one. If
 * the token's trusted DNS suffix is found it raises OnSuspend, and once the suffix is gone it
 * raises OnResume. _suspended records whether this class raised the suspension, which decides both
 * whether Process runs while the site is suspended and which event fires. Initialize must run
 * before Process, which calls SetEquals on the stored set.
 */
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class DeviceNetworkLogic : IDeviceNetworkLogic
{
    private readonly ITokenProvider _tokenProvider;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly ISystemInformationProvider _systemInformationProvider;
    /// <summary>
    /// Controls how often Process rereads the network, and is restarted after each completed
    /// comparison.
    /// </summary>
    private readonly RetryTimer _checkDeviceNetworkRetryTimer;

    /// <summary>
    /// True only between this class raising OnSuspend and raising OnResume.
    /// </summary>
    private bool _suspended;

    /// <summary>
    /// Compared with SetEquals, so adapter order does not matter, but a changed description or a
    /// new address counts as a change.
    /// </summary>
    private HashSet<(string, string)> _adapterIps;

    /// <summary>
    /// Static, so the duplicate-warning suppression in IsDnsSuffixPresent is shared by every
    /// instance.
    /// </summary>
    private static string _loggedErrorMessage;

    private const int NetworkCheckFrequency = 30; // seconds

    public event Suspend OnSuspend;
    public event Resume OnResume;
    public event IpAddressChange OnIpAddressChange;

    public DeviceNetworkLogic(ITokenProvider tokenProvider, SiteStatusProvider siteStatusProvider,
        ISystemInformationProvider systemInformationProvider
    )
    {
        _tokenProvider = tokenProvider;
        _siteStatusProvider = siteStatusProvider;
        _systemInformationProvider = systemInformationProvider;

        _checkDeviceNetworkRetryTimer = new RetryTimer(NetworkCheckFrequency, RetryTimer.Behavior.Inactive);
    }

    public void Initialize()
    {
        Log.Debug("Getting initial network info.");
        _adapterIps = GetValidAdapterIps();
        Log.Info($"Initial network: {String.Join(", ", _adapterIps)}");
    }

    /// <summary>
    /// Returns an empty set instead of throwing when enumeration fails, and Process treats an empty
    /// set as no information.
    /// </summary>
    private HashSet<(string, string)> GetValidAdapterIps()
    {
        try
        {
            var adapters = new HashSet<(string, string)>();
            var networkInterfaces = _systemInformationProvider.GetFilteredNetworkInterfaces();
            foreach (var adapter in networkInterfaces)
            {
                Log.Debug($"Checking adapter {adapter.Name}.");
                var adapterDescription = adapter.Description.ToLower();

                // Only adapters that are Up contribute addresses.
                if (adapter.OperationalStatus != OperationalStatus.Up)
                {
                    Log.Debug($"Adapter {adapter.Name} is ignored.");
                    continue;
                }

                foreach (var ip in adapter.GetIPProperties().UnicastAddresses)
                {
                    Log.Debug($"Processing address {ip.Address} for adapter {adapter.Name}.");

                    var addressBytes = ip.Address.GetAddressBytes();
                    var addressString = ip.Address.ToString();

                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        // https://en.wikipedia.org/wiki/List_of_reserved_IPv4_addresses
                        bool isInvalidIpv4Address =
                            addressString.StartsWith("0.") ||                // 0.0.0.0/8 (Software)
                            addressString.StartsWith("127.") ||              // 127.0.0.0/8 (Loopback)
                            addressString.StartsWith("169.254.") ||          // 169.254.0.0/16 (Link-Local - RFC 3927)
                            addressString == "255.255.255.255" ||            // Limited broadcast - RFC 919
                            (addressBytes[0] & 0b11110000) == 0b11100000;   // (224-239): Class D (Multicasting - RFC 1112)

                        if (isInvalidIpv4Address) continue;
                    }
                    else if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        // https://en.wikipedia.org/wiki/IPv6_address#cite_ref-MULTICAST_12-3
                        bool isInvalidAddress =
                            addressBytes.All(x => x == 0) ||                // ::0 (Unspecified or Any Local - RFC 4291)
                            addressString == "::1" ||                       // ::1 (Loopback - RFC 4291)
                            (addressBytes[0] == 0b11111110 &&               // fe80::/10 (Link Local Unicast - RFC 4291)
                             (addressBytes[1] & 0b11000000) == 0b10000000) ||
                            addressString.StartsWith("2001::");             // 2001::/23 (IANA Protocol Assignments - RFC 2928)

                        // For IPv6, fe80::1 starts with bytes 0xFE and 0x80, and 0x80 & 0b11000000
                        // is 0b10000000, so it is link-local and skipped.
                        if (isInvalidAddress) continue;
                    }
                    else continue;


                    // Only IPv4 and IPv6 addresses that passed their filters reach this line.
                    adapters.Add((adapterDescription, addressString));
                }
            }

            return adapters;
        }
        catch (Exception e)
        {
            Log.Warn($"GetValidAdapterIps exception: {e}");
        }

        return new HashSet<(string, string)>();
    }

    public void Process(Time currentTime)
    {
        // When the site is suspended by something other than this class, all checks are skipped;
        // if this class caused the suspension, it keeps checking so it can resume.
        if (_siteStatusProvider.Suspended && !_suspended)
        {
            return;
        }

        if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        var currentNetwork = GetValidAdapterIps();
        // An empty result, from no usable adapters or from a caught exception, never replaces the
        // stored set or raises OnIpAddressChange.
        if (currentNetwork.Any() && !_adapterIps.SetEquals(currentNetwork))
        {
            Log.Info($"Device IP address has changed.\nBefore: {String.Join(", ", _adapterIps)}\n" +
                     $"After: {String.Join(", ", currentNetwork)}");
            _adapterIps = currentNetwork;
            OnIpAddressChange?.Invoke();
        }

        // The timer restarts only after a check has actually run.
        _checkDeviceNetworkRetryTimer.RestartTimer(currentTime);

        // A null AuthorizationData gives a null suffix, which is passed unchanged to
        // ContainsMatchingDnsSuffix.
        var trustedNetworkDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        Log.Debug($"Checking trusted DNS Suffix '{trustedNetworkDnsSuffix}'.");

        // While suspended the check repeats every period, so its findings are logged only when not
        // suspended.
        var logWhatYouFindTrustedNetwork = !_suspended;
        if (IsDnsSuffixPresent(trustedNetworkDnsSuffix, logWhatYouFindTrustedNetwork))
        {
            // Already suspended, so OnSuspend is not raised again.
            if (_suspended)
            {
                return;
            }

            Log.Info("Running on a trusted network. Suspending.");
            OnSuspend?.Invoke();
            _suspended = true;
        }
        else
        {
            if (_suspended)
            {
                Log.Info("Running on an untrusted network. Resuming.");
                OnResume?.Invoke();
                _suspended = false;
            }
        }
    }

    private bool IsDnsSuffixPresent(string trustedDnsSuffix, bool logWhatYouFind)
    {
        try
        {
            var dnsSuffixes = _systemInformationProvider.GetFilteredDnsSuffixes();
            return dnsSuffixes.ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception e)
        {
            var message = $"Error when trying to check if DnsSuffix is set to verify if running in a trusted network. {e.Message}";
            // Each distinct message is warned once and a repeat of the last one drops to debug,
            // but alternating messages are each warned again.
            if (message != _loggedErrorMessage)
            {
                _loggedErrorMessage = message; // Don't log the same error again. Log.Error would anyway suppress it after one hour
                Log.Warn(message);
            }
            else
            {
                Log.Debug(message);
            }

            // A failed check reports no trusted suffix, so a suspended instance resumes on the
            // next check.
            return false;
        }
    }

    /// <summary>
    /// Calls Reset, then AddTimeoutBuffer with addSeconds; a null value skips the buffer.
    /// </summary>
    public void ResetTimeout(int? addSeconds = null)
    {
        _checkDeviceNetworkRetryTimer.Reset();
        if (addSeconds.HasValue) _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(addSeconds.Value);
    }
}
