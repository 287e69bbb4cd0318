/*
 * Defines the contract for network-driven suspend, resume and IP-change events, with empty default
 * methods.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public interface IDeviceNetworkLogic
{
    event Suspend OnSuspend;
    event Resume OnResume;
    event IpAddressChange OnIpAddressChange;

    public void Initialize() { }
    public void Process(Time currentTime) { }
    public void ResetTimeout(int? addSeconds = null) { }
}

/// <summary>
/// Inherits the empty defaults, so its methods do nothing and its events are never raised.
/// </summary>
public class NullDeviceNetworkLogic : IDeviceNetworkLogic
{
    public event Suspend OnSuspend;
    public event Resume OnResume;
    public event IpAddressChange OnIpAddressChange;
}
