using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// One connection profile: a Controller, how its CA is recognised, and the identity provider to sign in with.
public class Profile
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public ControllerUrl ControllerUrl { get; set; }
    /// Lower-case hex SHA-256 of the Controller's CA certificate.
    public string CaFingerprint { get; set; } = "";
    public string? NextCaFingerprint { get; set; }
    public IdentityProvider IdentityProvider { get; set; }
    /// The id an administrator's profile configuration gave this profile.
    public string? ExtractedId { get; set; }

    public string ToLogString() => $"profile '{Name}' ({ControllerUrl}, {IdentityProvider?.Name})";
}
