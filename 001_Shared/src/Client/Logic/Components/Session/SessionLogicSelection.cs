namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Picks the session of a group to use: one whose Controller answers.
/// </summary>
public static class SessionLogicSelection
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The first session whose Controller is reachable, those that were unavailable longest ago
    /// first; waits and tries again while none is. Throws OperationCanceledException when
    /// cancelled.
    /// </summary>
    public static ISessionLogic SelectSessionLogic(this List<ISessionLogic> sessionLogics, CancellationToken cancellationToken)
    {
        if (sessionLogics.Count == 1)
        {
            return sessionLogics[0];
        }

        while (true)
        {
            foreach (var sessionLogic in sessionLogics.OrderBy(session => session.UnavailableAt))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (sessionLogic.IsControllerReachable(cancellationToken))
                {
                    return sessionLogic;
                }
            }

            cancellationToken.WaitHandle.WaitOne(RetryDelay);
        }
    }

    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, Random random)
    {
        return sessionLogics.Count == 0 ? null : sessionLogics[random.Next(sessionLogics.Count)];
    }
}
