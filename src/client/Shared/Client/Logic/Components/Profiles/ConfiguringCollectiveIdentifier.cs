namespace Shared.Client.Logic.Components.Profiles;

/// The Controller (collective) that configures profiles: its CA and host.
public record ConfiguringCollectiveIdentifier(string CaSha256Lower, string Host)
{
    public override string ToString() => $"{Host}:{CaSha256Lower}";
}
