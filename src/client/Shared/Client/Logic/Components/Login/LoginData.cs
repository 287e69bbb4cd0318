using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// What a sign-in needs and what it brings back besides the tokens.
public class LoginData
{
    public ControllerUrl ControllerUrl { get; set; }
    public IdentityProvider IdentityProvider { get; set; }
    /// What to show the user after signing in (message of the day, password warning).
    public List<IConsumable> Consumables { get; } = new();
    public Toggle? ForceKeepMeSignedIn { get; set; }
    public IOtpSeed? OnBoardingOtpSeed { get; set; }
    public string? OnBoardingOtpMessage { get; set; }
}
