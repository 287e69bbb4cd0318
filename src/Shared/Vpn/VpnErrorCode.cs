/*
 * Reasons a tunnel could not be opened; None means no error.
 */
namespace Shared.Vpn;

public enum VpnErrorCode
{
    None,
    BadClientCertificate,
    BadServerCertificate,
    BadCACertificate,
    ServerNameError,
    CrlMissing,
    CrlCertRevoked,
    ConnectionFailed
}
