// Stand-in for the product's Controller and its Gateways, written from what the client's callers
// need; it is not a real product component. This file: the stand-in's own configuration (a JSON file).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Collective;

public enum IdentityProviderType { Credentials, Certificate, Saml, Oidc, Radius }

public enum OtpType { Otp, Push, Fido2, Radius }

public sealed class CollectiveConfig
{
    /// camelCase, enums as strings, comments and trailing commas allowed; also used for the wire.
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public List<UserConfig> Users { get; set; } = [];
    public List<IdentityProviderConfig> IdentityProviders { get; set; } = [];
    public List<SiteConfig> Sites { get; set; } = [];
    public List<OnDemandClaimConfig> OnDemandClaims { get; set; } = [];
    public List<DeviceScriptConfig> DeviceScripts { get; set; } = [];
    public string? MessageOfTheDay { get; set; }
    public string? HelpUrl { get; set; }
    public string? ClientUpdateUrl { get; set; }
    public bool ForceClientUpdate { get; set; }
    public JsonObject? ClientSettings { get; set; }
    public JsonObject? ProfileSettings { get; set; }
    public string? ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigPersist { get; set; }
    /// Distinct users that may be authorized; null = unlimited.
    public int? LicenseLimit { get; set; }
    public int ClaimsTokenLifetimeSeconds { get; set; } = 3600;
    public int EntitlementTokenLifetimeSeconds { get; set; } = 3600;
    public int InactivityTimeoutMinutes { get; set; }
    public bool NetworkInactivityTimeoutEnabled { get; set; }
    public string? TrustedNetworkCheckDnsSuffix { get; set; }
    /// Where the CA is kept (ca.pfx, next-ca.pfx) so that a restarted stand-in keeps its fingerprint.
    public string? CaFolder { get; set; }
    /// Also create a second CA, served by GET /certificate-authority/next.
    public bool NextCa { get; set; }
    /// HS256 secret (its UTF-8 bytes); null = 32 random bytes per server instance.
    public string? JwtSecret { get; set; }

    public static CollectiveConfig Load(string path) => Parse(File.ReadAllText(path));

    public static CollectiveConfig Parse(string json) =>
        JsonSerializer.Deserialize<CollectiveConfig>(json, JsonOptions)
        ?? throw new InvalidDataException("The configuration is empty");
}

public sealed class UserConfig
{
    public string Username { get; set; } = "";
    public string? Password { get; set; }
    /// The code the user's authenticator gives (fixed per user in the stand-in).
    public string? Otp { get; set; }
    public bool PushApproved { get; set; }
    public JsonObject Claims { get; set; } = [];
    public PasswordWarningConfig? PasswordWarning { get; set; }
}

public sealed class PasswordWarningConfig
{
    public string Message { get; set; } = "";
    public string? Expires { get; set; }
}

public sealed class IdentityProviderConfig
{
    /// A fresh one is given at start when the configuration leaves it empty.
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public IdentityProviderType Type { get; set; } = IdentityProviderType.Credentials;
    public bool OnBoardingOtp { get; set; }
    public OtpType OnBoardingOtpType { get; set; } = OtpType.Otp;
    public string? RedirectUrl { get; set; }
}

public sealed class SiteConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ShortName { get; set; }
    public string? Description { get; set; }
    public List<string> Routes { get; set; } = [];
    public List<string> ExcludedRoutes { get; set; } = [];
    public List<GatewayConfig> Gateways { get; set; } = [];
    public List<string> PolicyNames { get; set; } = [];
}

public sealed class GatewayConfig
{
    public string Name { get; set; } = "";
    /// 0 = a free port picked at start.
    public int Port { get; set; }
    public int Weight { get; set; } = 100;
}

public sealed class OnDemandClaimConfig
{
    public string ClaimName { get; set; } = "";
    public string Command { get; set; } = "";
    public JsonObject Parameters { get; set; } = [];
}

public sealed class DeviceScriptConfig
{
    public string Name { get; set; } = "";
    /// The text of the script.
    public string Content { get; set; } = "";
}
