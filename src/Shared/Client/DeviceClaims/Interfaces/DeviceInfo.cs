/*
 * A record holding the identifier string of a device.
 */
namespace Shared.Client.DeviceClaims.Interfaces;

public record DeviceInfo(string DeviceId);
