/*
 * Wraps a remedy type string as a comparable value. Each static property builds a new instance on
 * every access, so instances must be compared with Equals, which compares the wrapped strings, and
 * not with ==. GetRemedyType maps the four known strings to their instances.
 */
namespace Shared.Client.Logic.Components.ClientApps.Remedies;

public class RemedyType
{
    private RemedyType(string value)
    {
        Value = value;
    }

    private string Value { get; }

    public static RemedyType DisplayMessage => new("DisplayMessage");

    public static RemedyType Otp => new("OtpAuthentication");

    public static RemedyType Password => new("PasswordAuthentication");

    public static RemedyType Reason => new("Reason");

    private static RemedyType Unknown => new("Unknown");

    public bool IsDisplayMessage() => Value == DisplayMessage.Value;

    public static RemedyType GetRemedyType(Types.ClientAppRemedy appRemedy) => GetRemedyType(appRemedy.Type);

    /// <summary>
    /// Matching is exact and case-sensitive; any other string, including null, gives Unknown.
    /// </summary>
    public static RemedyType GetRemedyType(string type) =>
        type switch
        {
            "DisplayMessage" => DisplayMessage,
            "OtpAuthentication" => Otp,
            "Reason" => Reason,
            "PasswordAuthentication" => Password,
            _ => Unknown
        };

    public override bool Equals(object obj) => obj is RemedyType type && type.Value == Value;

    public override int GetHashCode() => Value != null ? Value.GetHashCode() : 0;
}
