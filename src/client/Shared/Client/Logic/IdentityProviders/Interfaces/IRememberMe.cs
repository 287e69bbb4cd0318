namespace Shared.Client.Logic.IdentityProviders.Interfaces;

/// A provider whose user can ask to be remembered between sign-ins.
public interface IRememberMe
{
    bool RememberMe { get; set; }
}
