/*
 * Keeps the Session registry in step with Windows logon and logoff notifications and tells the
 * UserLoginContextHandler which users appeared or left. OnSessionChange handles only those two
 * reasons and then always passes the event on to the base service. A logon for a session already
 * registered is only logged. A logoff removes the entry whether or not it was registered.
 */
using System.ServiceProcess;
using Stratus.WindowsClient.Plap.Login;
using Stratus.WindowsClient.Application.Service;
using Stratus.WindowsClient.WindowsUtils;
using Shared.Service.Interfaces;
using Log = Shared.Debug.Log;

namespace Stratus.WindowsClient.Plap;

public class PlapWindowsService : WindowsService
{
    /// <summary>
    /// Receives NewSessionUser and RemovedSessionUser calls for sessions that this service added or
    /// found in the registry.
    /// </summary>
    private readonly UserLoginContextHandler _userLoginContextHandler;

    public PlapWindowsService(
        ISystemService systemService,
        UserLoginContextHandler userLoginContextHandler
    ) : base(systemService)
    {
        _userLoginContextHandler = userLoginContextHandler;
    }

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        Log.Debug($"On Session change {changeDescription.SessionId}");
        switch (changeDescription.Reason)
        {
            case SessionChangeReason.SessionLogon:
                SessionLogon(changeDescription.SessionId);
                break;
            case SessionChangeReason.SessionLogoff:
                SessionLogoff(changeDescription.SessionId);
                break;
        }

        // Runs for every reason, including those not handled above, so base handling is never
        // skipped.
        base.OnSessionChange(changeDescription);
    }

    private void SessionLogon(int sessionId)
    {
        var windowsUser = Session.Get(sessionId);
        // A repeated logon for a known session returns here, so the handler is told about each
        // session once.
        if (windowsUser != null)
        {
            Log.Debug($"User with sessionId '{sessionId}' already exists as '{windowsUser.Name}'");
            return;
        }

        // A null result means registration failed, and the handler is then not told.
        windowsUser = Session.Add(sessionId);
        if (windowsUser != null)
        {
            Log.Info($"New user '{windowsUser.Name}' found with sessionId '{sessionId}'");
            _userLoginContextHandler.NewSessionUser(windowsUser);
        }
        else
        {
            Log.Warn($"Failed to add '{sessionId}'");
        }
    }

    private void SessionLogoff(int sessionId)
    {
        var windowsUser = Session.Get(sessionId);
        // Removal happens before the null check, so a stale entry is cleared even when no user is
        // found.
        Session.Remove(sessionId);
        if (windowsUser == null)
        {
            Log.Warn($"User with sessionId '{sessionId}' doesn't exist but was removed");
            return;
        }
        Log.Info($"Removing user '{windowsUser.Name}' with sessionId '{sessionId}'");
        _userLoginContextHandler.RemovedSessionUser(windowsUser);
    }
}
