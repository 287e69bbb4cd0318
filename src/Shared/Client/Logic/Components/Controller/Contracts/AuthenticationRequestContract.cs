/*
 * A request body in which ProviderName and DeviceId default to empty strings and every other field
 * stays null until set.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

/// A sign-in request: the provider, the device, and the provider's secret.
public class AuthenticationRequestContract
{
    public string ProviderName { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? SamlResponse { get; set; }
    public string? IdToken { get; set; }
    public string? Certificate { get; set; }
    public string? SignedData { get; set; }
    /// <summary>
    /// OnBoardingCookie, Otp, State and Timeout are set by the Controller API's authentication
    /// calls after the provider has added its fields.
    /// </summary>
    public string? OnBoardingCookie { get; set; }
    public string? Otp { get; set; }
    public string? State { get; set; }
    public int? Timeout { get; set; }
}
