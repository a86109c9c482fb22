/*
 * Describes one profile's session as the rest of the client drives it: state to read (connection
 * and logic status, suspension, the action centre, Controller-defined settings), a Process step
 * fed the current time, suspend and resume, sign-out with an error message, and idle-timeout
 * checks from the user's idle seconds.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session of one profile: signing in, staying connected, signing out.
/// </summary>
public interface ISessionLogic : IDisposable
{
    Profile Profile { get; }

    ConnectionStatus ConnectionStatus { get; }

    LogicStatus Status { get; }

    bool IsSuspended { get; }

    IActionCenter ActionCenter { get; }

    SessionDetailsHandler SessionDetailsHandler { get; }

    ControllerDefinedClientSettings ClientSettings { get; }

    string HelpUrl { get; }

    DateTimeOffset UnavailableAt { get; set; }

    void Process(Time currentTime);

    /// <summary>
    /// byPolicy defaults to false when the caller gives no value.
    /// </summary>
    void Suspend(bool byPolicy = false);

    void Resume();

    /// <summary>
    /// removeCredentials chooses whether stored credentials go as well; errorMessage defaults to
    /// null.
    /// </summary>
    void Logout(bool removeCredentials, ErrorMessage errorMessage = null);

    /// <summary>
    /// The session no longer signs in by itself.
    /// </summary>
    void CancelAutoLogin();

    void PortalBannerShown();

    void HandleProfileConfigurationChanged(Func<Task> applyProfileConfiguration);

    void AbortPendingUserActions(Type type);

    void EvaluateIdleTimeout(int userSecondsIdle, Time currentTime);

    /// <summary>
    /// The cancellation token lets the caller abandon the reachability check.
    /// </summary>
    bool IsControllerReachable(CancellationToken cancellationToken);

    void LogExtraInfo(string systemTempDir);
}
