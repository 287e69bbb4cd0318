/*
 * The external sign-in call: the live app instance and whether to switch user.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginSamlContract
{
    public Guid LiveAppInstance { get; set; }
    public bool SwitchUser { get; set; }
}
