using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Lets every session judge the user's idle time against its sign-out policy, once in a while.
/// </summary>
public class ClientIdleLogic(IPlatformTools platformTools) : IClientIdleLogic
{
    private readonly RetryTimer _checkTimer = new(10, RetryTimer.Behavior.Inactive);

    public void Process(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        if (!_checkTimer.HasTimedOut(currentTime))
        {
            return;
        }

        _checkTimer.RestartTimer(currentTime);
        var userSecondsIdle = platformTools.UserSecondsIdle;
        foreach (var sessionLogic in sessionLogics.ToList())
        {
            sessionLogic.EvaluateIdleTimeout(userSecondsIdle, currentTime);
        }
    }
}
