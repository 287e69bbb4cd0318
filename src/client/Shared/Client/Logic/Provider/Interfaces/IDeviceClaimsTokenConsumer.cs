/*
 * Exposes a DeviceClaimsToken and a nullable event whose handlers receive one.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface IDeviceClaimsTokenConsumer
{
    DeviceClaimsToken DeviceClaimsToken { get; }
    event DeviceClaimsUpdated? DeviceClaimsUpdated;
}
