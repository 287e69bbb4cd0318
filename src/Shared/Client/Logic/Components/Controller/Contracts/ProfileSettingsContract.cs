/*
 * Profile settings made of two flags and a profile list that starts empty.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

/// The profiles an administrator configures through the Controller.
public class ProfileSettingsContract
{
    public bool ControlledByAdmin { get; set; }
    public bool Force { get; set; }
    public List<ConfiguredProfileContract> Profiles { get; set; } = new();

    /// <summary>
    /// Shows the flags and only the profile count, not the profiles' names or links.
    /// </summary>
    public override string ToString() => $"ControlledByAdmin: {ControlledByAdmin}, Force: {Force}, Profiles: {Profiles.Count}";
}
