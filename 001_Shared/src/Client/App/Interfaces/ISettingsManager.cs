using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The client's settings, kept by the platform: the user's choices, the profile in use and how the
/// client runs.
/// </summary>
public interface ISettingsManager
{
    /// <summary>
    /// The id of the profile last used.
    /// </summary>
    string Profile { get; set; }

    /// <summary>
    /// The CA fingerprints of the collectives whose administrators configure the profiles.
    /// </summary>
    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

    bool AutoStart { get; set; }

    bool AutoSaml { get; set; }

    bool KeepCredentials { get; set; }

    bool PinCaching { get; set; }

    bool NoIntroMessage { get; set; }

    /// <summary>
    /// The client runs as a service, with no user at the UI.
    /// </summary>
    bool IsService { get; }

    bool IsWeb { get; }

    /// <summary>
    /// The profile links installed with the client.
    /// </summary>
    List<string> DefaultProfiles { get; }

    /// <summary>
    /// A profile link given by the platform's management.
    /// </summary>
    Uri ControllerUrl { get; set; }

    string ManagedAppConfig { get; set; }

    string ScriptsPath { get; }

    bool HasPendingVersionUpdate { get; set; }

    TimeoutSettings TimeoutSettings { get; }

    /// <summary>
    /// The Controller's client policy of the current session, kept for the UI.
    /// </summary>
    UiControllerSettingsContract UiControllerSettings { get; set; }

    void Wipe();
}
