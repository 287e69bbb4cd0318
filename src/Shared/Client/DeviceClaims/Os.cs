/*
 * A record pairing an operating system name with its version.
 */
namespace Shared.Client.DeviceClaims;

public record Os(string Name, string Version);
