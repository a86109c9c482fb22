using System.Text.Json;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// Everything the UI shows, sent whole whenever it changes: the connection, the profiles, the
/// user's settings and the Controller's policy, the session with its sites, the app shortcuts,
/// and the sign-in forms and prompts that wait on the user.
/// </summary>
public class UiStateContract
{
    /// <summary>
    /// What the user typed in is never sent back.
    /// </summary>
    private static readonly string[] Secrets = ["Password", "Pin", "Otp", "Fido2Pin"];

    public string ConnectionStatus { get; set; }
    public bool Suspended { get; set; }
    public bool ProfileSelectionOngoing { get; set; }
    public bool SetupLoading { get; set; }
    public string SetupError { get; set; }
    public bool UserApproved { get; set; }
    public string SelectedProfile { get; set; }
    public List<UiProfileContract> Profiles { get; set; }
    public bool AutoStart { get; set; }
    public bool AutoSaml { get; set; }
    public bool KeepCredentials { get; set; }
    public bool PinCaching { get; set; }
    public bool NoIntroMessage { get; set; }
    public UiControllerSettingsContract ControllerSettings { get; set; }
    public string HelpUrl { get; set; }
    public SessionDetails Session { get; set; }
    public List<AppShortcut> Apps { get; set; }
    public List<Dictionary<string, object>> Actions { get; set; }

    public static UiStateContract From(StatusProvider statusProvider)
    {
        var settings = statusProvider.AppSettings;
        var setup = settings.Setup;
        return new UiStateContract
        {
            ConnectionStatus = statusProvider.ConnectionStatus.ToString(),
            Suspended = statusProvider.Suspended,
            ProfileSelectionOngoing = statusProvider.ProfileSelectionOngoing,
            SetupLoading = setup.Loading,
            SetupError = setup.ErrorMessage,
            UserApproved = setup.UserApproved,
            SelectedProfile = setup.SelectedProfile?.ExtractedId,
            Profiles = setup.Profiles.Select(profile => new UiProfileContract
            {
                Id = profile.ExtractedId, Name = profile.Name, ControllerUrl = profile.ControllerUrl?.Url?.ToString(),
                IdentityProvider = profile.IdentityProvider?.Name
            }).ToList(),
            AutoStart = settings.AutoStart,
            AutoSaml = settings.AutoSaml,
            KeepCredentials = settings.KeepCredentials,
            PinCaching = settings.PinCaching,
            NoIntroMessage = settings.NoIntroMessage,
            ControllerSettings = UiControllerSettingsContract.FromControllerSettings(statusProvider.ClientSettings),
            HelpUrl = statusProvider.HelpUrl,
            Session = statusProvider.SessionDetailsHandler.SessionDetails,
            Apps = statusProvider.AppShortcutStore.Shortcuts,
            Actions = statusProvider.GetPendingConsumerActions().Select(FromAction).ToList()
        };
    }

    /// <summary>
    /// A form or prompt as the UI reads it: its type (a prompt's own, or the form's class name
    /// without "Action", e.g. "credentialsLogin") and its plain fields and certificates to pick, an
    /// error as its message.
    /// </summary>
    public static Dictionary<string, object> FromAction(IAction action)
    {
        var type = (action as IUserAction)?.Type ?? action.GetType().Name.Replace("Action", string.Empty);
        var fields = new Dictionary<string, object> { ["type"] = JsonNamingPolicy.CamelCase.ConvertName(type) };
        foreach (var property in action.GetType().GetProperties().Where(property => !Secrets.Contains(property.Name)))
        {
            var value = property.GetValue(action) switch
            {
                ErrorMessage error => error.Message,
                Enum choice => choice.ToString(),
                var plain and (string or bool or int or DateTime or Guid or SecureCertificate or List<SecureCertificate>) => plain,
                _ => null
            };
            if (value != null)
            {
                fields[JsonNamingPolicy.CamelCase.ConvertName(property.Name)] = value;
            }
        }

        return fields;
    }
}
