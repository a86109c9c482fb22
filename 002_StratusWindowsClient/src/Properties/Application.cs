/*
 * Keeps the desktop client's per-user settings through ApplicationSettingsBase, in the user's
 * configuration file. Each property reads and writes the base indexer under its own name, and the
 * attribute's DefaultSettingValue text is converted to the property's type when nothing is stored
 * yet. Callers share the one instance in Default. Changes stay in memory until the settings are
 * saved.
 */
using System.Configuration;

namespace Torlavio.Stratus.WindowsClient.Properties;

/// <summary>
/// The per-user settings of the desktop client, kept in the user's configuration file; a new
/// version starts with UpgradeRequired set, so the settings of the earlier version are carried
/// over (Upgrade) once.
/// </summary>
internal sealed class Application : ApplicationSettingsBase
{
    /// <summary>
    /// Synchronized marks this single instance as synchronized and returns it, which is why the
    /// cast back to Application holds.
    /// </summary>
    public static Application Default { get; } = (Application)Synchronized(new Application());

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool UpgradeRequired { get => (bool)this[nameof(UpgradeRequired)]; set => this[nameof(UpgradeRequired)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string Profile { get => (string)this[nameof(Profile)]; set => this[nameof(Profile)] = value; }

    /// <summary>
    /// The CA fingerprints of the collectives whose administrators set the profiles, as JSON.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("[]")]
    public string ProfilesControlledByAdminCollectives
    {
        // The indexer key is the property name through nameof, so renaming a property also renames
        // the stored setting, and a value stored under the old name is then no longer read.
        get => (string)this[nameof(ProfilesControlledByAdminCollectives)];
        set => this[nameof(ProfilesControlledByAdminCollectives)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool AutoStart { get => (bool)this[nameof(AutoStart)]; set => this[nameof(AutoStart)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool AutoSaml { get => (bool)this[nameof(AutoSaml)]; set => this[nameof(AutoSaml)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool KeepCredentials { get => (bool)this[nameof(KeepCredentials)]; set => this[nameof(KeepCredentials)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool PinCaching { get => (bool)this[nameof(PinCaching)]; set => this[nameof(PinCaching)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool NoIntroMessage { get => (bool)this[nameof(NoIntroMessage)]; set => this[nameof(NoIntroMessage)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string ControllerUrl { get => (string)this[nameof(ControllerUrl)]; set => this[nameof(ControllerUrl)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string ManagedAppConfig { get => (string)this[nameof(ManagedAppConfig)]; set => this[nameof(ManagedAppConfig)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool HasPendingVersionUpdate { get => (bool)this[nameof(HasPendingVersionUpdate)]; set => this[nameof(HasPendingVersionUpdate)] = value; }

    /// <summary>
    /// The Controller's client policy the UI last read, as JSON.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("")]
    public string UiControllerSettings { get => (string)this[nameof(UiControllerSettings)]; set => this[nameof(UiControllerSettings)] = value; }

    /// <summary>
    /// The level is stored as text, not as a LogLevel value, so any name written here must be
    /// parsed by whoever reads it.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("Fatal")]
    public string LogLevel { get => (string)this[nameof(LogLevel)]; set => this[nameof(LogLevel)] = value; }

    /// <summary>
    /// Reads -1 until a value has been saved for the user.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("-1")]
    public int LastMigration { get => (int)this[nameof(LastMigration)]; set => this[nameof(LastMigration)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string UpdateExecutableName { get => (string)this[nameof(UpdateExecutableName)]; set => this[nameof(UpdateExecutableName)] = value; }
}
