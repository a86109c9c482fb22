using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// The control channel to one gateway of a site: signing in to it and keeping its tokens current.
/// </summary>
public interface IGatewayLogic : IDisposable
{
    bool IsConnected { get; }

    bool NeedsUpdate { get; }

    string GatewayName { get; }

    void Process(Time currentTime);

    void ChangeTimeoutBehavior(RetryTimer.Behavior behavior);

    void ForceReconnect();

    void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames);
}
