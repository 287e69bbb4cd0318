namespace Shared.Client.Logic.Components.Controller.Contracts;

/// An identity provider as the Controller describes it.
public class ProviderNameObject
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// Credentials, Certificate, Saml, Oidc or Radius.
    public string Type { get; set; } = "";
    /// The sign-in page of an external provider.
    public string? RedirectUrl { get; set; }
    public bool OnBoardingOtp { get; set; }
}
