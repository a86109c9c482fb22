/*
 * Talks to the VPN driver over a pipe through one VpnDriverCommunication and re-raises that
 * object's events as its own. It deploys a site configuration only when its JSON differs from the
 * last one deployed, undeploys on close, and forgets what was deployed whenever the pipe is not
 * connected, so the next synchronisation deploys again. It is also the factory of per-site control
 * channels, whose messages go out through SendControlChannelMessage.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The VPN driver reached over its pipe: deploys a site configuration only when it changed, and
/// carries the gateways' control channels.
/// </summary>
public class PipeVpnDriver : IVpnDriver, IVpnDriverControlChannelCommunication, ITextMessageCommunicationFactory
{
    private readonly VpnDriverCommunication _communication;
    /// <summary>
    /// JSON of the last configuration deployed; null means nothing is known to be deployed.
    /// </summary>
    private string _deployedSiteConfig;

    public PipeVpnDriver(ITextCommunicationFactory driverPipe)
    {
        _communication = new VpnDriverCommunication(driverPipe);
        // The lambdas read this class's events when they fire, so handlers subscribed after
        // construction still receive them.
        _communication.OnSiteStatusChanged += (sites, ip4, ip6) => OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        _communication.OnError += (code, message) => OnError?.Invoke(code, message);
        _communication.OnNetworkIdleStatusReceived += secondsIdle => OnNetworkIdleStatus?.Invoke(secondsIdle);
        _communication.OnSendToMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
        _communication.OnSendToErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
        _communication.OnStatusChanged += HandleStatusChanged;
    }

    public event SiteStatusChangedDelegate OnSiteStatusChanged;
    public event ErrorDelegate OnError;
    public event ConnectionChangedDelegate OnConnectionChanged;
    public event NetworkIdleStatusChangedDelegate OnNetworkIdleStatus;
    public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    public string DriverName => "VPN driver";

    public bool Connected { get; private set; }

    public bool OutOfSync { get; private set; }

    public void Connect() => _communication.Connect();

    public void Close()
    {
        // Undeploys only when connected and something was deployed; an IO failure is logged and
        // closing goes on.
        if (Connected && _deployedSiteConfig != null)
        {
            try
            {
                _communication.UnDeploy();
            }
            catch (IOException e)
            {
                Log.Warn($"Undeploying failed: {e.Message}");
            }
        }

        _deployedSiteConfig = null;
        _communication.Close();
    }

    public void LogExtraInfo() => _communication.LogExtraInfo();

    public void SetLogLevel(LogLevel logLevel) => _communication.SetLogLevel(logLevel);

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        var json = siteConfig.ToJson();
        // Comparing JSON makes an unchanged configuration a no-op; two equal configurations in a
        // row deploy once.
        if (json == _deployedSiteConfig)
        {
            return;
        }

        // OutOfSync is true while Deploy runs; if Deploy throws, the flag stays true and the
        // stored JSON is unchanged, so the next call deploys again.
        OutOfSync = true;
        _communication.Deploy(siteConfig);
        _deployedSiteConfig = json;
        OutOfSync = false;
    }

    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways)
    {
        foreach (var gateway in disconnectedGateways)
        {
            _communication.Disconnect(gateway);
        }
    }

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) => _communication.SendToMessage(contract);

    /// <summary>
    /// Each call builds a new channel bound to this driver and the given site id.
    /// </summary>
    public ITextMessageCommunication Create(string siteId) => new VpnDriverControlChannel(this, siteId);

    private void HandleStatusChanged(VpnDriverCommunicationStatus status)
    {
        // Any status but Connected counts as disconnected and clears the deployed JSON, so the
        // next SynchronizeSiteConfig after reconnecting deploys again.
        Connected = status == VpnDriverCommunicationStatus.Connected;
        if (!Connected)
        {
            _deployedSiteConfig = null;
        }

        OnConnectionChanged?.Invoke(Connected);
    }
}
