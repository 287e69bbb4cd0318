/*
 * A warning message paired with an expiry, both kept as strings.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class PasswordWarningContract
{
    public string Message { get; set; } = "";
    public string Expires { get; set; } = "";
}
