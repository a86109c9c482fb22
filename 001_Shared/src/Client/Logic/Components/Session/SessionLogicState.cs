using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// A state of a session. A change of its connection status is told to the session; a transition
/// tears this state down and builds the next one through the session.
/// </summary>
public abstract class SessionLogicState(SessionLogic owner, ConnectionStatus connectionStatus) : IInternalState
{
    private ConnectionStatus _connectionStatus = connectionStatus;

    protected SessionLogic Owner { get; } = owner;

    public ConnectionStatus ConnectionStatus
    {
        get => _connectionStatus;
        set
        {
            if (_connectionStatus == value)
            {
                return;
            }

            _connectionStatus = value;
            Owner.HandleConnectionStatusChanged();
        }
    }

    public abstract void Process(Time currentTime);

    /// <summary>
    /// False, and nothing changes, when this state cannot be followed by the next one.
    /// </summary>
    public bool DoTransition(SessionLogicState next)
    {
        if (!CanBeFollowedBy(next))
        {
            return false;
        }

        Owner.DiscardState(this);
        Owner.PrepareState(next);
        return true;
    }

    protected abstract bool CanBeFollowedBy(SessionLogicState next);

    public override string ToString() => GetType().Name;
}
