using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The VPN driver the client deploys its sites to, and that reports their status back.
/// </summary>
public interface IVpnDriver
{
    string DriverName { get; }

    bool Connected { get; }

    /// <summary>
    /// True while the driver has not caught up with what it was given; the logic stays Working.
    /// </summary>
    bool OutOfSync { get; }

    event SiteStatusChangedDelegate OnSiteStatusChanged;

    event ErrorDelegate OnError;

    event ConnectionChangedDelegate OnConnectionChanged;

    event NetworkIdleStatusChangedDelegate OnNetworkIdleStatus;

    /// <summary>
    /// Throws IOException when the driver cannot be reached.
    /// </summary>
    void Connect();

    void Close();

    void LogExtraInfo();

    void SetLogLevel(LogLevel logLevel);

    /// <summary>
    /// Called on every pass while the config may be deployed; deploys it only when it changed.
    /// </summary>
    void SynchronizeSiteConfig(SiteConfig siteConfig);

    void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways);
}
