namespace Shared.Client.Logic.Components.UserAction.Types;

/// The user's renewed authentication that answers a password remedy: a password, a SAML token or data signed with a certificate.
public class EnterPasswordInfo(RemedyProperties remedyProperties)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public string? Password { get; set; }
    public string? SamlToken { get; set; }
    public string? SignedData { get; set; }

    public override string ToString() => RemedyProperties.ToString();
}
