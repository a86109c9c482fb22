using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Signing out: the session tears its connection down and goes back to signing in.
/// </summary>
public class DisconnectingState(SessionLogic owner) : SessionLogicState(owner, ConnectionStatus.Idle)
{
    public override void Process(Time currentTime) => Owner.ProcessDisconnecting();

    protected override bool CanBeFollowedBy(SessionLogicState next) => next is LoggingInState;
}
