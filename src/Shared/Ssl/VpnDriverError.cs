using Shared.Vpn;

namespace Shared.Ssl;

/// Why a tunnel could not be opened.
public struct VpnDriverError
{
    public VpnErrorCode VpnErrorCode;
    public string? Message;

    public readonly string ToLogString() => $"{VpnErrorCode}: {Message}";
}
