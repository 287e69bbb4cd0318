using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// The sign-in form of an identity provider; the user's input goes to the login handler.
public abstract class LoginAction : ProcessingAction, ILoginAction
{
    public event UserInputDelegate OnUserInput;
    public event UserInputDelegate OnCancel;

    public ErrorMessage ErrorMessage { get; set; }
    public ErrorMessage LogoutErrorMessage { get; set; }
    public bool GoToLogin { get; private set; }
    public bool Authenticating { get; set; }
    public bool AutoLoginOngoing { get; set; }

    /// Asked for input again: it is processing only while the sign-in is authenticating.
    public override void WaitForUserInput()
    {
        base.WaitForUserInput();
        Processing = Authenticating;
    }

    /// The user sent the form.
    public void SubmitInput()
    {
        GoToLogin = false;
        SubmitWithProcessing();
        OnUserInput?.Invoke();
    }

    public void CancelInput()
    {
        Processing = false;
        OnCancel?.Invoke();
    }
}
