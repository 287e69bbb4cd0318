namespace Shared.Client.Resources;

/// The texts of a sign-in method.
public class AuthenticationDisplayMessages
{
    public virtual string AuthenticationFailed => I18NHelper.Localize("AuthenticationFailed");
}
