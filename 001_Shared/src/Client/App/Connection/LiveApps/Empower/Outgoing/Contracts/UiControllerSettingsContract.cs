/*
 * Flattens ControllerDefinedClientSettings into plain strings for the UI. Each property takes the
 * ToString of the setting of the same name, so the UI reads names rather than numbers. One static
 * factory does all the mapping.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The Controller's client policy as the UI reads it; each value is the name of its setting
/// ("Show"/"Hide", "NoPolicy"/"Enabled"/"Disabled", the attention level).
/// </summary>
public class UiControllerSettingsContract
{
    /// <summary>
    /// Each property pairs one to one with a setting of the same name, so a new setting needs a
    /// property here and a line in the factory.
    /// </summary>
    public string ListEntitlements { get; set; }
    public string AttentionLevel { get; set; }
    public string AutoStart { get; set; }
    public string ShowAddAndRemoveProfiles { get; set; }
    public string SamlAutoSignIn { get; set; }
    public string KeepMeSignedIn { get; set; }
    public string Quit { get; set; }
    public string SignOut { get; set; }
    public string SuspendAndResume { get; set; }
    public string NewUserOnboarding { get; set; }

    /// <summary>
    /// Null when there is no policy.
    /// </summary>
    public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings settings)
    {
        // For enum settings, ToString gives the member name, for example "Hide"; a value with no
        // named member prints as its number.
        return settings == null
                   ? null
                   : new UiControllerSettingsContract
                   {
                       ListEntitlements = settings.ListEntitlements.ToString(),
                       AttentionLevel = settings.AttentionLevel.ToString(),
                       AutoStart = settings.AutoStart.ToString(),
                       ShowAddAndRemoveProfiles = settings.ShowAddAndRemoveProfiles.ToString(),
                       SamlAutoSignIn = settings.SamlAutoSignIn.ToString(),
                       KeepMeSignedIn = settings.KeepMeSignedIn.ToString(),
                       Quit = settings.Quit.ToString(),
                       SignOut = settings.SignOut.ToString(),
                       SuspendAndResume = settings.SuspendAndResume.ToString(),
                       NewUserOnboarding = settings.NewUserOnboarding.ToString()
                   };
    }
}
