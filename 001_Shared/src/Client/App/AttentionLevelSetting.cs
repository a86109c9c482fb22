namespace Shared.Client.App;

/// <summary>
/// How insistently the UI draws the user's attention to messages.
/// </summary>
public enum AttentionLevelSetting
{
    Low,
    Medium,
    High
}
