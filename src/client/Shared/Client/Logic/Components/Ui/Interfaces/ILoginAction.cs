using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// The sign-in form of an identity provider.
public interface ILoginAction : IAction
{
    event UserInputDelegate OnUserInput;
    event UserInputDelegate OnCancel;
    ErrorMessage ErrorMessage { get; set; }
    ErrorMessage LogoutErrorMessage { get; set; }
    /// The user chose to go back to the profile's sign-in choice.
    bool GoToLogin { get; }
    bool Authenticating { get; set; }
}
