/*
 * Holds the Controller's sign-in answer as read from JSON, parsing the raw claims token only when
 * it is first read.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// The Controller's answer to a sign-in.
public class AuthenticationData
{
    [JsonPropertyName("claimsToken")]
    public string RawClaimsToken { get; set; } = "";

    /// <summary>
    /// Parsed on first read and cached in _claimsToken, so setting RawClaimsToken later does not
    /// change it; JsonIgnore keeps only the raw string serialized.
    /// </summary>
    [JsonIgnore]
    public ClaimsToken ClaimsToken => _claimsToken ??= TokenParser.ParseClaimsToken(RawClaimsToken);
    private ClaimsToken? _claimsToken;

    public string? OnBoardingCookie { get; set; }
    public PasswordWarningContract? PasswordWarning { get; set; }
    public List<OnDemandClaimContract> OnDemandClaims { get; set; } = new();
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = new();
    public int InactivityTimeoutMinutes { get; set; }
    public bool NetworkInactivityTimeoutEnabled { get; set; }
}
