namespace Shared.Client.Logic.Components.Controller.Contracts;

public class DeviceScriptChecksumContract
{
    public string Name { get; set; } = "";
    /// Lower-case hex SHA-256 of the script's bytes.
    public string Checksum { get; set; } = "";

    public override string ToString() => Name;
}
