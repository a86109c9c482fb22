/*
 * Ties a PLAP login to the Windows session that follows it. LoggedInPlapUser records the expected
 * user. When a session for that same user string appears, NewSessionUser switches settings out of
 * service mode and starts a user login context. A matching session removal or a PLAP logout
 * disposes the context, clears the user, logs out the status provider and switches back to service
 * mode.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Stratus.WindowsClient.Plap.Login.Interfaces;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.Plap.Login;

public class UserLoginContextHandler : IPlapSessionConsumer
{
    private readonly IUserLoginContextFactory _userLoginContextFactory;
    private readonly ServiceSettingsManager _settingsManager;
    private readonly StatusProvider _statusProvider;
    private UserLoginContext? _userLoginContext;
    public string? PlapUser { get; private set; }
    public bool UserPlapSessionIsActive { get; private set; }

    public UserLoginContextHandler(StatusProvider statusProvider, IUserLoginContextFactory userLoginContextFactory, ServiceSettingsManager settingsManager)
    {
        _statusProvider = statusProvider;
        _userLoginContextFactory = userLoginContextFactory;
        _settingsManager = settingsManager;
    }

    public void NewSessionUser(WindowsUser user)
    {
        var currentUserName = user.CreateUserString();
        Log.Debug($"New session as user '{currentUserName}', with expected user as '{PlapUser}'.");

        // Users are matched by their CreateUserString text, and any session that does not match
        // PlapUser is ignored.
        if (PlapUser != currentUserName) return;

        Log.Info("Creating new login context for user '" + user.Name + ".'");
        _settingsManager.OverrideIsService(false);
        // A context from an earlier session of the same user is torn down before it is replaced.
        _userLoginContext?.Dispose();
        _userLoginContext = _userLoginContextFactory.Create(user);

        // Result blocks this thread until the context's start finishes; UserPlapSessionIsActive
        // then records whether it succeeded.
        if (_userLoginContext.RunAsync().Result)
        {
            Log.Info("User process successfully started.");
            UserPlapSessionIsActive = true;
        }
        else
        {
            Log.Error("User process could not be started.");
            _userLoginContext.Dispose();
            UserPlapSessionIsActive = false;
        }
    }

    public void RemovedSessionUser(WindowsUser user)
    {
        var currentUserName = user.CreateUserString();
        Log.Debug($"Session removal detected for '{currentUserName}', with expected user '{PlapUser}'");

        if (PlapUser != currentUserName) return;
        
        Log.Info("The currently logged in PLAP user has logged out");
        UserPlapSessionIsActive = false;
        RemoveLoginContext();
    }

    public void LoggedInPlapUser(string username, string domain)
    {
        var currentUserName = WindowsUser.CreateUserString(username, domain);
        Log.Info("User has logged in to EvsaTix from PLAP as '" + currentUserName + "'");
        // Removing the old context also sets PlapUser to null, so the new name must be assigned
        // after it.
        if (_userLoginContext != null)
        {
            Log.Info("New login on PLAP, remove current context");
            RemoveLoginContext();
        }
        PlapUser = currentUserName;
    }

    public void LoggedOutPlapUser()
    {
        Log.Info("User has requested logout from EvsaTix using PLAP");
        RemoveLoginContext();
    }

    /// <summary>
    /// Also works with no context: the dispose is skipped, but the user is still cleared, the
    /// status provider logged out and service mode restored.
    /// </summary>
    private void RemoveLoginContext()
    {
        _userLoginContext?.Dispose();
        _userLoginContext = null;
        PlapUser = null;
        _statusProvider.Logout(true);
        _settingsManager.OverrideIsService(true);
    }
}
