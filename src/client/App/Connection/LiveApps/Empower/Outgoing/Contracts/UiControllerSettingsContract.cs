/*
 * Flattens the Controller's client settings into booleans and an attention level in text form for
 * the UI.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// The Controller's client settings as the UI reads them.
public class UiControllerSettingsContract
{
    /// <summary>
    /// True only when the Controller says Show; Hide or any other value gives false, as with the
    /// flags below.
    /// </summary>
    public bool ListEntitlements { get; set; }
    /// <summary>
    /// The name of the Controller's attention level value, obtained through ToString.
    /// </summary>
    public string AttentionLevel { get; set; } = "";
    public bool ShowAddAndRemoveProfiles { get; set; }
    public bool Quit { get; set; }
    public bool SignOut { get; set; }
    public bool SuspendAndResume { get; set; }
    /// <summary>
    /// Unlike the other flags, this is true unless the Controller says Hide, so a value other than
    /// Show or Hide still turns it on.
    /// </summary>
    public bool NewUserOnboarding { get; set; }

    /// Null when the Controller sent no client settings.
    public static UiControllerSettingsContract? FromControllerSettings(ControllerDefinedClientSettings? settings) => settings == null ? null : new()
    {
        ListEntitlements = settings.ListEntitlements == ShowOrHide.Show,
        AttentionLevel = settings.AttentionLevel.ToString(),
        ShowAddAndRemoveProfiles = settings.ShowAddAndRemoveProfiles == ShowOrHide.Show,
        Quit = settings.Quit == ShowOrHide.Show,
        SignOut = settings.SignOut == ShowOrHide.Show,
        SuspendAndResume = settings.SuspendAndResume == ShowOrHide.Show,
        NewUserOnboarding = settings.NewUserOnboarding != ShowOrHide.Hide
    };
}
