namespace Shared.Client.App;

/// How strongly the UI draws the user's attention to its notifications.
public enum AttentionLevelSetting
{
    Low,
    Medium,
    High
}
