/*
 * One named entitlement with the names of its policies.
 */
namespace Shared.Client.Tokens;

public class Entitlement
{
    public string Name { get; set; } = "";
    public List<string> PolicyNames { get; set; } = new();
}
