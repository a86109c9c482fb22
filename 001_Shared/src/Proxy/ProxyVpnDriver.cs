using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// The VPN driver of the user-level client: a local HTTP proxy (ProxyVpnDevice) whose tunnels to
/// the gateways carry the sites' traffic and control channels.
/// </summary>
public class ProxyVpnDriver : IVpnDriver, IVpnDriverControlChannelCommunication, ITextMessageCommunicationFactory
{
    private readonly IProxyAutoConfig _proxyAutoConfig;
    private ProxyVpnDevice _device;
    private string _deploying;

    public ProxyVpnDriver(IProxyAutoConfig proxyAutoConfig)
    {
        _proxyAutoConfig = proxyAutoConfig;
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
        // Each connection has a proxy of its own on the ports, which Close stops.
        _device = new ProxyVpnDevice(_proxyAutoConfig);
        // The device raises its live Sites instance; listeners get a copy, and a site's tunnel error
        // (a refused client certificate among them) is the driver's error.
        _device.OnSiteStatusChanged += (sites, ip4, ip6) =>
        {
            foreach (var (siteName, status) in sites.Statuses.Where(status => status.Value.VpnErrorCode != VpnErrorCode.None))
            {
                OnError?.Invoke(status.VpnErrorCode, $"site '{siteName}'");
            }

            OnSiteStatusChanged?.Invoke(new Sites(sites.Statuses.ToDictionary(status => status.Key, status => status.Value)), ip4, ip6);
        };
        _device.OnControlChannelMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
        _device.OnControlChannelErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
        _device.Connect();
        Connected = true;
        OnConnectionChanged?.Invoke(true);
    }

    public void Close()
    {
        _device?.Logout();
        _device?.Stop();
        // A deployment still waiting for its sites waits on; the next one is deployed anew.
        _deploying = null;
        Connected = false;
        OnConnectionChanged?.Invoke(false);
    }

    public void LogExtraInfo()
    {
        Log.Info($"Proxy: IPv4 '{_device?.Ip4}', IPv6 '{_device?.Ip6}', redeploying: {_device?.IsRedeploying}.");
    }

    /// <summary>
    /// The proxy logs through the client's log, so its level follows Log.Level already.
    /// </summary>
    public void SetLogLevel(LogLevel logLevel)
    {
    }

    /// <summary>
    /// The device itself skips a configuration it has deployed already. It waits until a site's
    /// tunnel is registered, so each deployment runs beside the logic: a gateway that cannot be
    /// reached holds up no sign-out, and one that waits goes on when a later one registers a site.
    /// </summary>
    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        OutOfSync = true;
        var json = siteConfig.ToJson();
        var deployment = json + siteConfig.ClientCertificate + siteConfig.CaCertificate;
        // The logic asks again while the device still deploys the same configuration: that
        // deployment goes on, as a second one beside it would open the sites twice.
        if (Interlocked.Exchange(ref _deploying, deployment) == deployment)
        {
            return;
        }

        Task.Run(() =>
        {
            try
            {
                _device.Deploy(json, siteConfig.ClientCertificate, siteConfig.CaCertificate);
                OutOfSync = false;
            }
            catch (Exception e)
            {
                Log.Error($"Deploying the sites failed: {e.Message}");
            }
            finally
            {
                Interlocked.CompareExchange(ref _deploying, null, deployment);
            }
        });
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
