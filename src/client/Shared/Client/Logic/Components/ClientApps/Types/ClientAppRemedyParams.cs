namespace Shared.Client.Logic.Components.ClientApps.Types;

public class ClientAppRemedyParams
{
    public string ActionIdentifier { get; set; } = "";
    public string Message { get; set; } = "";
    public string? ClaimSuffix { get; set; }
    public string? ProviderId { get; set; }
}
