using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// A session that has not started signing in.
/// </summary>
public class IdleState(SessionLogic owner) : SessionLogicState(owner, ConnectionStatus.Idle)
{
    public override void Process(Time currentTime)
    {
    }

    protected override bool CanBeFollowedBy(SessionLogicState next) => next is LoggingInState;
}
