using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Proxy;

/// <summary>
/// The VPN driver of the user-level client: a local HTTP proxy (ProxyVpnDevice) whose tunnels to
/// the gateways carry the sites' traffic and control channels.
/// </summary>
public class ProxyVpnDriver : IVpnDriver, IVpnDriverControlChannelCommunication, ITextMessageCommunicationFactory
{
    private readonly ProxyVpnDevice _device;
    private string _deployedSiteConfig;

    public ProxyVpnDriver(IProxyAutoConfig proxyAutoConfig)
    {
        _device = new ProxyVpnDevice(proxyAutoConfig);
        // The device raises its live Sites instance; listeners get a copy.
        _device.OnSiteStatusChanged += (sites, ip4, ip6) =>
            OnSiteStatusChanged?.Invoke(new Sites(sites.Statuses.ToDictionary(status => status.Key, status => status.Value)), ip4, ip6);
        _device.OnControlChannelMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
        _device.OnControlChannelErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public event SiteStatusChangedDelegate OnSiteStatusChanged;
    public event ErrorDelegate OnError;
    public event ConnectionChangedDelegate OnConnectionChanged;
    public event NetworkIdleStatusChangedDelegate OnNetworkIdleStatus;
    public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    public string DriverName => "proxy";

    public bool Connected { get; private set; }

    public bool OutOfSync { get; private set; }

    public void Connect()
    {
        _device.Connect();
        Connected = true;
        OnConnectionChanged?.Invoke(true);
    }

    public void Close()
    {
        _device.Logout();
        _deployedSiteConfig = null;
        Connected = false;
        OnConnectionChanged?.Invoke(false);
    }

    public void LogExtraInfo()
    {
        Log.Info($"Proxy: IPv4 '{_device.Ip4}', IPv6 '{_device.Ip6}', redeploying: {_device.IsRedeploying}.");
    }

    /// <summary>
    /// The proxy logs through the client's log, so its level follows Log.Level already.
    /// </summary>
    public void SetLogLevel(LogLevel logLevel)
    {
    }

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        var json = siteConfig.ToJson();
        if (json == _deployedSiteConfig)
        {
            return;
        }

        OutOfSync = true;
        _device.Deploy(json, siteConfig.ClientCertificate, siteConfig.CaCertificate);
        _deployedSiteConfig = json;
        OutOfSync = false;
    }

    /// <summary>
    /// The proxy picks another gateway of a site by itself when a tunnel fails.
    /// </summary>
    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways)
    {
    }

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) => _device.SendToServer(contract);

    public ITextMessageCommunication Create(string siteId) => new VpnDriverControlChannel(this, siteId);
}
