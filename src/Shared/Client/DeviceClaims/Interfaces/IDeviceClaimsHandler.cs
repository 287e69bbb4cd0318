/*
 * Declares a holder of a device claims token that signals when the token needs updating, takes
 * added reason claims, and starts updates from on-demand claims and script checksums.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface IDeviceClaimsHandler
{
    DeviceClaimsToken DeviceClaimsToken { get; }
    event Action? DeviceClaimsNeedUpdate;
    void CleanUp();
    void AddReasonClaim(string claimSuffix, string value);
    void StartDeviceClaimsUpdate(List<OnDemandClaimContract>? onDemandClaims,
        List<DeviceScriptChecksumContract>? deviceScriptChecksums,
        Func<IEnumerable<string?>, List<DeviceScriptFileContract>>? downloadFunction);
}
