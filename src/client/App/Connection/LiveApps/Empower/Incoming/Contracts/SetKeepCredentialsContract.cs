/*
 * Whether to keep credentials; false when the field is absent.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetKeepCredentialsContract
{
    public bool KeepCredentials { get; set; }
}
