namespace Shared.Client.Spa;

/// The single packet authorization key a controller or site is reached with.
public record SpaConfig
{
    public const string BuiltInName = "builtin";

    public string Name { get; set; } = BuiltInName;
    public string? Key { get; set; }

    public static SpaConfig BuiltIn() => new();
}
