/*
 * Payload carrying one flag, AutoSaml, which is false unless set.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetAutoSamlContract
{
    public bool AutoSaml { get; set; }
}
