/*
 * Adds a check that picks out only the client-certificate failure.
 */
namespace Shared.Vpn;

public static class VpnErrorCodeExtensions
{
    public static bool IsBadClientCertificate(this VpnErrorCode code) => code == VpnErrorCode.BadClientCertificate;
}
