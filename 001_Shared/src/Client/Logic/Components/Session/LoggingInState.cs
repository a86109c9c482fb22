using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Signing in: the session's login logic runs until the user is signed in.
/// </summary>
public class LoggingInState(SessionLogic owner) : SessionLogicState(owner, ConnectionStatus.Idle)
{
    public override void Process(Time currentTime) => Owner.ProcessLoggingIn(currentTime);

    protected override bool CanBeFollowedBy(SessionLogicState next) => next is LoggedInState;
}
