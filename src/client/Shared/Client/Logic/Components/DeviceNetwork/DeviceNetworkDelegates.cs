namespace Shared.Client.Logic.Components.DeviceNetwork;

public delegate void Suspend();

public delegate void Resume();

public delegate void IpAddressChange();
