/*
 * Keeps the desktop user's settings in the application's user settings. Every setter goes through
 * Save, which changes the value and writes the settings file right away, so there is no separate
 * commit step. Lists and contracts are stored as JSON text, and URLs as strings, with an empty
 * string standing for null. AutoStart also adds or removes the user's Run entry in the registry.
 * Wipe turns AutoStart off before resetting, so the registry entry is removed as well as the
 * setting.
 */
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Settings = Torlavio.Stratus.WindowsClient.Properties.Application;

namespace Stratus.WindowsClient.SettingsManagement;

/// <summary>
/// The settings of the desktop user, kept in the user's settings file; each change is saved at
/// once. Starting with Windows is the user's Run entry in the registry.
/// </summary>
public class SettingsManager : ISettingsManager
{
    /// <summary>
    /// Name of the value written under the current user's Run key.
    /// </summary>
    private const string AutoStartName = "EvsaTix";
    private static readonly RegistryQuery AutoStartQuery = new("HKCU", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", AutoStartName);

    public static int LastMigration
    {
        get => Settings.Default.LastMigration;
        set => Save(() => Settings.Default.LastMigration = value);
    }

    public string Profile
    {
        get => Settings.Default.Profile;
        set => Save(() => Settings.Default.Profile = value);
    }

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        // Stored as JSON text; an unreadable or empty value gives an empty list.
        get => Settings.Default.ProfilesControlledByAdminCollectives.ToObject<List<string>>() ?? [];
        set => Save(() => Settings.Default.ProfilesControlledByAdminCollectives = value.ToJson());
    }

    public bool AutoStart
    {
        get => Settings.Default.AutoStart;
        set
        {
            Save(() => Settings.Default.AutoStart = value);
            if (value)
            {
                // Uses the UI executable path from the registry, else this process's path, quoted
                // so a path with spaces still starts.
                var executable = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationUiExecutable) ?? Environment.ProcessPath;
                RegistryManager.WriteRegValue(AutoStartQuery, $"\"{executable}\"");
            }
            else
            {
                RegistryManager.RemoveRegValue(AutoStartQuery);
            }
        }
    }

    public bool AutoSaml
    {
        get => Settings.Default.AutoSaml;
        set => Save(() => Settings.Default.AutoSaml = value);
    }

    public bool KeepCredentials
    {
        get => Settings.Default.KeepCredentials;
        set => Save(() => Settings.Default.KeepCredentials = value);
    }

    public bool PinCaching
    {
        get => Settings.Default.PinCaching;
        set => Save(() => Settings.Default.PinCaching = value);
    }

    public bool NoIntroMessage
    {
        get => Settings.Default.NoIntroMessage;
        set => Save(() => Settings.Default.NoIntroMessage = value);
    }

    public bool IsService => false;

    public bool IsWeb => false;

    public List<string> DefaultProfiles { get; } = [];

    public Uri ControllerUrl
    {
        // An empty stored string stands for no URL.
        get => string.IsNullOrEmpty(Settings.Default.ControllerUrl) ? null : new Uri(Settings.Default.ControllerUrl);
        // Null is stored as an empty string, which the getter turns back into null.
        set => Save(() => Settings.Default.ControllerUrl = value?.ToString() ?? string.Empty);
    }

    public string ManagedAppConfig
    {
        get => Settings.Default.ManagedAppConfig;
        set => Save(() => Settings.Default.ManagedAppConfig = value);
    }

    /// <summary>
    /// The "Scripts" folder sits in the same directory as the local profile path.
    /// </summary>
    public string ScriptsPath => Path.Combine(Path.GetDirectoryName(ProgramPaths.GetLocalProfilePath())!, "Scripts");

    public bool HasPendingVersionUpdate
    {
        get => Settings.Default.HasPendingVersionUpdate;
        set => Save(() => Settings.Default.HasPendingVersionUpdate = value);
    }

    public TimeoutSettings TimeoutSettings { get; } = new();

    public UiControllerSettingsContract UiControllerSettings
    {
        // Empty text means no settings, so the getter returns null rather than an object.
        get => string.IsNullOrEmpty(Settings.Default.UiControllerSettings) ? null : Settings.Default.UiControllerSettings.ToObject<UiControllerSettingsContract>();
        set => Save(() => Settings.Default.UiControllerSettings = value?.ToJson() ?? string.Empty);
    }

    /// <summary>
    /// The level the user last ran with; Fatal when none was kept.
    /// </summary>
    public LogLevel LogLevel => Settings.Default.LogLevel.ToLogLevel() ?? LogLevel.Fatal;

    public string UpdateExecutableName
    {
        get => Settings.Default.UpdateExecutableName;
        set => Save(() => Settings.Default.UpdateExecutableName = value);
    }

    public void Wipe()
    {
        Log.Info("Wiping the user settings.");
        // Going through the setter also removes the registry Run value, which resetting the
        // settings would not touch.
        AutoStart = false;
        Settings.Default.Reset();
    }

    /// <summary>
    /// Called by every setter, so each change is written immediately and on its own.
    /// </summary>
    private static void Save(Action change)
    {
        change();
        Settings.Default.Save();
    }
}
