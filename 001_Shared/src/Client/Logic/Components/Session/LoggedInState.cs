using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Signed in: the connected components run. The session shows Connecting until every site is
/// connected, or until the connecting timeout (seconds) has passed; after that it shows Connected,
/// ConnectionLost (some sites) or LoggedIn (none). A suspended session shows Idle.
/// </summary>
public class LoggedInState(SessionLogic owner, int connectingStatusTimeout) : SessionLogicState(owner, ConnectionStatus.Connecting)
{
    private Time? _connectingSince;

    public override void Process(Time currentTime)
    {
        Owner.ProcessSubLogic(currentTime);
        if (Owner.IsSuspended)
        {
            _connectingSince = null;
            ConnectionStatus = ConnectionStatus.Idle;
            return;
        }

        if (ConnectionStatus is ConnectionStatus.Idle or ConnectionStatus.Connecting && _connectingSince == null)
        {
            _connectingSince = currentTime;
        }

        var sites = Owner.GetConnectedSites();
        if (sites == SessionLogic.ConnectedSitesStatus.All)
        {
            _connectingSince = null;
            ConnectionStatus = ConnectionStatus.Connected;
            return;
        }

        if (_connectingSince.HasValue && currentTime.Seconds - _connectingSince.Value.Seconds < connectingStatusTimeout)
        {
            ConnectionStatus = ConnectionStatus.Connecting;
            return;
        }

        _connectingSince = null;
        ConnectionStatus = sites == SessionLogic.ConnectedSitesStatus.Partially ? ConnectionStatus.ConnectionLost : ConnectionStatus.LoggedIn;
    }

    protected override bool CanBeFollowedBy(SessionLogicState next) => next is DisconnectingState;
}
