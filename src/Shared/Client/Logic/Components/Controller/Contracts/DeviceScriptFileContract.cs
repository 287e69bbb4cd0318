/*
 * A downloaded device script: its name, base64 content and checksum.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class DeviceScriptFileContract
{
    public string Name { get; set; } = "";
    /// The script's bytes, base64.
    public string Content { get; set; } = "";
    public string Checksum { get; set; } = "";
}
