/*
 * A claim to be collected by running a command with parameters; ToString gives "Claim:
 * Command(key=value, ...)".
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OnDemandClaimContract
{
    public string ClaimName { get; set; } = "";
    public string Command { get; set; } = "";
    public Dictionary<string, string> Parameters { get; set; } = new();

    public override string ToString() => $"{ClaimName}: {Command}({string.Join(", ", Parameters.Select(p => $"{p.Key}={p.Value}"))})";
}
