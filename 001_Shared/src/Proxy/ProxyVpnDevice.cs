/*
 * Runs a native SDP proxy through SdpProxyWrapper on a background thread and connects each site of
 * a VPN deployment to it as a gateway, so traffic goes through the proxy rather than through
 * packets written to a device. The constructor configures listeners, native callbacks and the
 * upstream proxy taken from the OS settings, then starts the run loop. Deploy and Restart feed
 * Redeploy, which builds a VpnProxySite for each site and hands it to ReconnectSite. ReconnectSite
 * starts a ConnectSite thread that retries until the site connects, fails with a certificate
 * error, or a logout stops it. Native close and control callbacks find their device or site again
 * through GCHandle contexts. State shared across these threads is guarded by locks on _sites,
 * _vpnProxySites and _redeployLock, plus the _keepConnecting flag and the _connectingSites
 * counter.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy;

public class ProxyVpnDevice : IVpnDevice
{
    #region Locals

    /// <summary>
    /// The parsed deployment currently in force. Null means nothing is deployed or a logout has
    /// dropped it, and Redeploy and ConnectSite check for null to abort.
    /// </summary>
    private VpnDeployment _vpnDeployment;
    /// <summary>
    /// Written only under _redeployLock. VpnProxySiteClose reads it so that gateways torn down
    /// during a redeploy are not reconnected.
    /// </summary>
    private bool _redeploying;
    /// <summary>
    /// Native proxy handle from sdp_proxy_new, passed to every wrapper call.
    /// </summary>
    private readonly nint _proxyPtr;
    private readonly GCHandle _gcVpnDevice;
    private readonly Thread _sdpProxyThread;
    /// <summary>
    /// Static so that the static PAC callback can reach it; each constructor overwrites it.
    /// </summary>
    private static IProxyAutoConfig _proxyAutoConfig;
    /// <summary>
    /// Status for each site name, reported as a whole through OnSiteStatusChanged; it is always
    /// changed under its own lock.
    /// </summary>
    private readonly Sites _sites = new ();
    /// <summary>
    /// Holds, by site name, only sites already registered as gateways in the native proxy.
    /// ConnectSite adds them after sdp_proxy_add_gateway, and Redeploy's wait loop watches the
    /// count.
    /// </summary>
    private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new ();
    /// <summary>
    /// The raw deployment inputs of the last Deploy. They let an identical call return early, and
    /// _p12 and _ca are the credentials each site.Connect uses.
    /// </summary>
    private string _jsonDeployment;
    private string _p12;
    private string _ca;
    private readonly object _redeployLock = new ();
    private string _ip4;
    private string _ip6;
    private bool _proxyRunning;
    private string _currentPacScript = string.Empty;
    /// <summary>
    /// Last policy PAC script given to the native proxy, kept so Redeploy does not send the same
    /// script twice.
    /// </summary>
    private string _enforcePacScript = string.Empty;
    private const string _debugName = "VPN Proxy Device"; 
    /// <summary>
    /// Cleared by Logout and set again by Redeploy. While it is false, ReconnectSite does nothing
    /// and ConnectSite's retry loop ends.
    /// </summary>
    private bool _keepConnecting = true;
    /// <summary>
    /// Count of ConnectSite threads still running, changed only with Interlocked.
    /// </summary>
    private int _connectingSites;

    /// <summary>
    /// Native code keeps only the function pointers made from these delegates, so static fields
    /// hold the delegates to keep them from being collected while the proxy can still call them.
    /// </summary>
    private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
    private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
    private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
    private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
    private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;
    public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
    public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
    #endregion

    #region Constructor

    /// <summary>
    /// listenPort and listenPacScriptPort are each passed together with maxListenPorts as a port
    /// range for the proxy listener and the PAC listener.
    /// </summary>
    public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
    {
        // This handle is passed as the error callback context, and as the close callback context
        // of every site. It is never freed, so this object stays reachable from native code for
        // the rest of the process.
        _gcVpnDevice = GCHandle.Alloc(this);
        _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
        SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
        SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
        // The current log level is passed as an int; ProxyLog casts it back to LogLevel.
        SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int) Log.Level);
        SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(_gcVpnDevice));
        SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
        
        _proxyRunning = false;
        
        _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
        
        _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();
        if (_currentOsProxyConfig.AutoConfigUrl.StartsWith($"http://{listenHost}:{listenPacScriptPort}/"))
        {
            _currentOsProxyConfig.AutoConfigUrl = "";
            _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
            _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
        }

        // The PAC script derived from the captured OS settings becomes the native proxy's current
        // script.
        _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
        SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);
        
        // An upstream default proxy is set only when the OS has exactly one proxy configured and
        // it is an enabled HTTP proxy; any other mix leaves no default.
        if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
        {
            Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server +
                     ":" + _currentOsProxyConfig.HttpProxy.Port);
            SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr,
                _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
        }

        if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
        {
            // ProxyOverride is semicolon-separated. For "*.corp;10.*;<local>", two no-proxy
            // patterns are added and "<local>" is skipped.
            foreach (var hostOrNetwork in _currentOsProxyConfig.ProxyOverride.Split(';'))
            {
                if (hostOrNetwork != "<local>")
                {
                    Log.Info("Not using any proxy for hostnames or IPs matching: " + hostOrNetwork);
                    SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, hostOrNetwork);
                }
            }
        }

        Log.Info("Running Evsatix Sdp Proxy");
        // Background thread, so the blocking run loop does not keep the process alive.
        _sdpProxyThread = new Thread(SdpProxyLoop) { IsBackground = true };
        _sdpProxyThread.Start();
    }

    #endregion

    #region Destructor
    ~ProxyVpnDevice()
    {
        // Tears down only when the loop is marked running and a handle exists: stop, join, then
        // free the native proxy.
        if (_proxyRunning && _proxyPtr != IntPtr.Zero)
        {
            Log.Info("Stopping SdpProxy Loop Thread.");
            SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
            Log.Info("Waiting for SdpProxy loop thread to stop.");
            _sdpProxyThread.Join();
            SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
            Log.Info("SdpProxy loop thread stopped.");
        }
    }

    /// <summary>
    /// Stops the run loop and so frees the ports. The handles given to native code keep the device
    /// reachable, so the finalizer never runs: the owner stops a device it is done with.
    /// </summary>
    public void Stop()
    {
        Log.Info("Stopping SdpProxy Loop Thread.");
        // sdp_proxy_stop makes sdp_proxy_run return in SdpProxyLoop, and Join waits for that
        // thread. Unlike the finalizer, this leaves the native handle allocated.
        SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
        _sdpProxyThread.Join();
    }
    #endregion

    #region Statics
    /// <summary>
    /// OS proxy settings captured at construction, restored by Logout unless the policy asks to
    /// keep its PAC URL.
    /// </summary>
    private static OsProxyConfig _currentOsProxyConfig = null;
    /// <summary>
    /// param is the site GCHandle that ConnectSite registered with the gateway. The len bytes at
    /// buf are copied into a managed array before being passed to the site.
    /// </summary>
    protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
    {
        var siteHandle = GCHandle.FromIntPtr(param);
        var site = (VpnProxySite)siteHandle.Target;
        Log.Debug($"Vpn Control Packet Received on site: '{site.Name}' ControlPacketLen: {len}");
        var controlPacket = new byte[len];
        System.Runtime.InteropServices.Marshal.Copy(buf, controlPacket, 0, len);
        site.HandleControlPacket(controlPacket, len, true);
    }

    /// <summary>
    /// param is the device handle and id is the native gateway id, matched against ProxySiteId.
    /// Closes during a redeploy, or for sites no longer registered, are ignored. Otherwise the site
    /// is reported Down and reconnected, and ReconnectSite removes the old gateway first.
    /// </summary>
    protected static void VpnProxySiteClose(long id, IntPtr param)
    {
        if (param != IntPtr.Zero)
        {
            var vpnDeviceHandle = GCHandle.FromIntPtr(param);
            var vpnDevice = (ProxyVpnDevice)vpnDeviceHandle.Target;
            var site = vpnDevice.GetProxySiteByVpnId(id);
            if (!vpnDevice.IsRedeploying && site != null)
            {
                Log.Info($"Vpn Site '{site.Name}' closed. Reconnecting.");
                vpnDevice.SetSiteStatus(site.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                // if the proxy is still connected, reconnect
                vpnDevice.ReconnectSite(site);
            }
        }
    }

    /// <summary>
    /// param carries the device handle but is not used; only the message is logged.
    /// </summary>
    protected static void ProxyError(string message, IntPtr param)
    {
        Log.Error(_debugName.CreateCallerLog("Error: " + message));
    }

    protected static void ProxyLog(string message, int level)
    {
        // The native level maps straight onto LogLevel. A null message is logged as empty, and an
        // unknown level is logged as a warning.
        switch ((LogLevel)level)
        {
            case LogLevel.Debug:
                Log.Debug(_debugName.CreateCallerLog(message ?? ""));
                break;
            case LogLevel.Dump:
                Log.Dump(_debugName.CreateCallerLog(message ?? ""));
                break;
            case LogLevel.Error:
                Log.Error(_debugName.CreateCallerLog(message ?? ""));
                break;
            case LogLevel.Fatal:
                Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
                break;
            case LogLevel.Info:
                Log.Info(_debugName.CreateCallerLog(message ?? ""));
                break;
            case LogLevel.Trace:
                Log.Trace(_debugName.CreateCallerLog(message ?? ""));
                break;
            case LogLevel.Warn:
                Log.Warn(_debugName.CreateCallerLog(message ?? ""));
                break;
            default:
                Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message));
                break;
        }
    }

    protected static void ProxyPacUpdated(string pacurl)
    {
        // The OS setting is replaced by a configuration holding only this PAC URL, enabled; an
        // empty or null URL changes nothing.
        if (!string.IsNullOrEmpty(pacurl))
        {
            Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
            var pacConfig = new OsProxyConfig
            {
                AutoConfigUrl = pacurl,
                IsAutoConfigUrlEnabled = true
            };
            _proxyAutoConfig.SetOsProxyConfig(pacConfig);
        }
    }

    #endregion

    #region PublicProperties

    /// <summary>
    /// Both addresses come from the first site in the deployment that has one, and Logout clears
    /// them.
    /// </summary>
    public string Ip6 => _ip6;
    public string Ip4 => _ip4;

    public bool IsRedeploying => _redeploying;

    #endregion

    #region PublicMethods

    /// <summary>
    /// Empty on purpose: sites are connected by Deploy and Restart.
    /// </summary>
    public void Connect()
    {
    }

    /// <summary>
    /// Linear scan over registered sites. It returns null when no site has the id, for example
    /// after a logout has cleared the map.
    /// </summary>
    public VpnProxySite GetProxySiteByVpnId(long id)
    {
        lock (_vpnProxySites)
        {
            foreach (var site in _vpnProxySites)
            {
                if (site.Value.ProxySiteId == id)
                {
                    return site.Value;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// No packet path exists here because traffic passes through the native proxy, so this only
    /// logs and reports success.
    /// </summary>
    public bool WritePacket(byte[] pkt, int len)
    {
        Log.Info("WritePacket: Do Nothing");
        return true;
    }

    public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status,
        VpnErrorCode vpnErrorCode)
    {
            // Without a deployment there is nothing to report, so statuses are neither stored nor
            // raised.
            if (_vpnDeployment == null)
            {
                return;
            }
            Log.Info($"Update Site Status '{site}' - Status: {status}");
            lock (_sites)
            {
                // Each entry the conversion yields overwrites the entry under its key, and then
                // the whole status set is raised together with the current addresses.
                foreach (var siteStatus in SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp,
                             status, vpnErrorCode))
                {
                    _sites.Statuses[siteStatus.Key] = siteStatus.Value;
                }

                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
    }

    public void Deploy(string deploymentJson, string p12, string ca)
    {
        // Any missing input rejects the whole deployment and keeps the current one.
        if (deploymentJson == null || p12 == null || ca == null)
        {
            Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);

            return;
        }
        // This is a cheap check first: identical raw inputs mean nothing changed. The parsed
        // comparison below also catches JSON that differs only in form; renewed credentials
        // are deployed either way.
        if (_vpnDeployment != null && 
            deploymentJson == _jsonDeployment &&
            p12 == _p12 && ca == _ca)
        {
            return;
        }
        var newDeployment = deploymentJson.ToObject<VpnDeployment>();
        // Parsed comparison via Equals; identical parsed content with the same credentials is
        // skipped too.
        if (newDeployment.Equals(_vpnDeployment) && p12 == _p12 && ca == _ca)
        {
            return;
        }
        lock (_redeployLock) {
            // Raised before sites are reset, so close callbacks from gateways being replaced do
            // not reconnect them. The finally clears it even if Redeploy throws. Redeploy runs on
            // the caller's thread and blocks until a site registers.
            _redeploying = true;
        }
        try
        {
            _p12 = p12;
            _ca = ca;
            _jsonDeployment = deploymentJson;
            _vpnDeployment = newDeployment;
            
            Redeploy();
        } finally
        {
            lock (_redeployLock) {
                _redeploying = false;
            }
        }
    }

    public void SendToServer(VpnDriverControlChannelMessageContract contract)
    {
        // Only the logged copy is masked. "claimsToken":"abc" becomes "claimsToken":"*", and the
        // message actually sent is serialized separately below.
        var json = Regex.Replace(contract.ToJson(), "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"", "\"$1\":\"*\"");
        var sent = false;
        lock ((object)_vpnDeployment?.Sites ?? _vpnProxySites) {
            // Only a site already registered can send, and its SendTo result decides whether an
            // error event follows.
            if (_vpnProxySites.TryGetValue(contract.SiteId, out var site))
            {
                Log.Debug("SendToServer / " + site.Name + " : " + json);
                sent = site.SendTo(contract.Message.ToJson());
            }
        }

        // A failed send, or one to a site that is not registered (yet, or since a logout), is
        // reported per site, so listeners can react to that site's control channel.
        if (!sent)
        {
            OnControlChannelErrorReceived?.Invoke(contract.SiteId);
        }
    }

    /// <summary>
    /// Replies arrive from sites here; the text is parsed into a JsonNode and raised with the site
    /// name.
    /// </summary>
    public void SendTo(string site, string msg)
    {
        Log.Debug("SendTo reply " + msg);
        var obj = Serializer.ToObject<JsonNode>(msg);
        OnControlChannelMessageReceived?.Invoke(site, obj);
    }

    public void Restart()
    {
        Log.Info("Restarting connection with all sites");
        lock (_redeployLock) {

            // A restart while Deploy or another restart is running is dropped.
            if (_redeploying) return;
            _redeploying = true;
        }
        // Runs on a new thread, so Restart returns at once. Logout(false) leaves the deployment
        // and credentials in place. Redeploy(false) keeps the existing status entries and, when
        // sites are registered, resets the native gateways before connecting again.
        var thread = new Thread(() => {
            try {
                Logout(false);
                Thread.Sleep(1000);
                Redeploy(false);
            }
            finally {
                lock (_redeployLock) {
                    _redeploying = false;
                }
            }
        });
        thread.Start();
    }
    public void Logout(bool undeploy = true)
    {
        Log.Info($"Logout undeploy={undeploy}");
        // With undeploy false, or nothing deployed, only the log lines run.
        if (undeploy && _vpnDeployment != null)
        {
            var deployment = _vpnDeployment;
            // Cleared first, so Redeploy's wait and running ConnectSite threads see the deployment
            // gone and _keepConnecting false, and stop reconnecting.
            _vpnDeployment = null;
            _p12 = null;
            _ca = null;
            _jsonDeployment = null;
            _ip4 = null;
            _ip6 = null;
            _keepConnecting = false;
            lock (deployment?.Sites)
            {
                Log.Debug("Sites Logout");
                foreach (var site in deployment?.Sites ?? new List<VpnSite>())
                {
                    // For each registered site, its gateway is removed and, after a 500 ms pause,
                    // the site is logged out and its tunnel closed.
                    if (_vpnProxySites.ContainsKey(site.Name))
                    {
                        var proxySite = _vpnProxySites[site.Name];
                        if (proxySite != null)
                        {
                            Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
                            Thread.Sleep(500);
                            proxySite.Logout();
                            proxySite.CloseTunnel(true);
                        }
                    }
                }
            }

            // Listeners first receive every site as disconnected; then the statuses and the
            // registry are emptied.
            MarkAllSitesDown();
            lock (_sites)
            {
                _sites.Statuses.Clear();
                lock (_vpnProxySites)
                {
                    _vpnProxySites.Clear();
                }
            }

            // A policy that persists its PAC URL leaves that URL in the OS settings; otherwise the
            // settings captured at construction come back.
            if (deployment.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(deployment.ProxyAutoConfigUrl))
            {
                Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" +
                         deployment.ProxyAutoConfigUrl + "'");
                var pacConfig = new OsProxyConfig
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = deployment.ProxyAutoConfigUrl
                };
                _proxyAutoConfig.SetOsProxyConfig(pacConfig);
            }
            else
            {
                Log.Info("Restoring OS Proxy Settings.");
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }
        }

        Log.Info("Logout finished");
    }

    private void MarkAllSitesDown()
    {
        lock (_sites)
        {
            // Entries are kept but reset to disconnected with no host, IP or error, and the whole
            // set is raised once.
            foreach (var kvp in _sites.Statuses)
            {
                var status = kvp.Value;
                status.Host = null;
                status.Ip = null;
                status.Status = "disconnected";
                status.VpnErrorCode = VpnErrorCode.None;
            }

            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }
    #endregion

    #region PrivateMethods

    
    private void Redeploy(bool newSites = true)
    {
        if (_vpnDeployment == null)
        {
            Log.Warn("Deploy nothing");
            return;
        }

        lock (_sites)
        {
            // For a new deployment, status entries are rebuilt with one empty entry per site name;
            // a restart keeps the old ones.
            if (newSites)
            {
                _sites.Statuses.Clear();
                foreach (var site in _vpnDeployment.Sites)
                {
                    _sites.Statuses[site.Name] = new SiteStatus();
                }
            }
        }
        
        
        Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");
        string ip4 = null;
        string ip6 = null;
        _keepConnecting = true;
        lock (_vpnProxySites)
        {
            // Sites left from the previous deployment are dropped in native code and here; fresh
            // registrations come only from ConnectSite.
            if (_vpnProxySites.Count > 0)
            {
                SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                _vpnProxySites.Clear();
            }
        }
        
        foreach (var vpnSite in _vpnDeployment.Sites)
        {
            ip4 ??= vpnSite.Ip4;

            ip6 ??= vpnSite.Ip6;

            Log.Info($"Site '{vpnSite.Name}' Dynamic routes: {vpnSite.EntitlementBasedRouting}");

            // Each site gets its own connection thread through ReconnectSite, which also raises
            // _connectingSites before this loop goes on.
            var site = new VpnProxySite(vpnSite, this);
            ReconnectSite(site);

            _ip4 = ip4;
            _ip6 = ip6;
        }
        Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);
        
        bool waitingForSites;
        // This waits until at least one site has registered. waitingForSites is true while none have
        // and a site is still connecting. DNS and PAC setup below only run after that; when no
        // site is left to connect (none deployed, or each refused for good), the wait ends too.
        do
        {
            lock (_vpnProxySites)
            {
                waitingForSites = _vpnProxySites.Count == 0 && _connectingSites > 0;
            }
            // Polls every 500 ms; a site counts only once ConnectSite has added it to the
            // registry.
            Thread.Sleep(500);
        } while (waitingForSites);

        // A logout during the wait has dropped the deployment.
        if (_vpnDeployment == null)
        {
            Log.Info("Deployment had been aborted.");
            return;
        }

        var hasStickyRules = false;
        var dnsServers = new List<string>();
        var searchDomains = new List<string>();
        foreach (var dnsServer in _vpnDeployment.DnsServers ?? [])
        {
            // Only IPv4 servers, meaning entries without ':', are used, and only when an IPv4
            // address was allocated.
            if (dnsServer.IndexOf(':') == -1 && _ip4 != null)
            {
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                dnsServers.Add(dnsServer);
                Log.Info("Default DNS Server: " + dnsServer);
            }
        }

        foreach (var searchDomain in _vpnDeployment.SearchDomains ?? [])
        {
            var dnsServerIndex = string.Empty;
            var domainName = searchDomain;
            if (searchDomain.StartsWith("dns.server."))
            {
                hasStickyRules = true;
                var indexStart = "dns.server.".Length;
             
                if (searchDomain.IndexOf(':', indexStart) == -1)
                {
                    var skipDots = 0;
                    var index = indexStart;
                    while (skipDots < 4 &&
                        (index = searchDomain.IndexOf('.', index + 1)) != -1)
                    {
                        skipDots++;
                    }

                    domainName = searchDomain.Substring(index + 1);
                    dnsServerIndex = searchDomain.Substring(indexStart, index - indexStart);
                    // The full encoded entry is kept for the DNS rewriter, not the bare domain.
                    searchDomains.Add(searchDomain);
                }
                else
                {
                    // For IPv6, the server ends at the first dot: "dns.server.fd00::53.corp" gives
                    // server "fd00::53" and domain "corp". With no dot the entry is skipped with a
                    // warning.
                    var indexEnd = searchDomain.IndexOf('.', indexStart);// from dns.server.2001:
                    if (indexEnd != -1) 
                    { 
                        domainName = searchDomain.Substring(indexEnd + 1); 
                        dnsServerIndex = searchDomain.Substring (indexStart, indexEnd - indexStart);
                        searchDomains.Add(searchDomain);
                    }
                    else
                    {
                        domainName = string.Empty;
                        Log.Warn("Invalid DNS Search Domain: " + searchDomain);
                    }
                }
            }

            if (domainName != string.Empty)
            {
                // "default" makes the encoded server a default DNS server, "nxdomain" is skipped,
                // and any other domain becomes a search domain whose server only appears in the
                // log.
                if (domainName == "default" && dnsServerIndex != string.Empty)
                {
                    Log.Info("Found special DNS domain .default");
                    Log.Info("Default DNS Server: " + dnsServerIndex);
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServerIndex);
                    dnsServers.Add(dnsServerIndex);
                }
                else if (domainName == "nxdomain" && dnsServerIndex != string.Empty)
                {
                    Log.Info("Skipping special DNS domain .nxdomain");
                }
                else
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, domainName);
                    if (dnsServerIndex != string.Empty)
                    {
                        Log.Info("DNS Server " + dnsServerIndex + " will be used for Domain: " + domainName);
                    }
                    else
                    {
                        Log.Info("DNS Domain " + domainName + " added");
                    }
                }
            }
        }

        var dnsServersString = string.Join(",", dnsServers);
        var searchDomainsString = string.Join(",", searchDomains);
        // The rewriter is set up only when at least one "dns.server." entry appeared, using the
        // comma-joined servers and encoded entries.
        if (hasStickyRules)
        {
            SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, dnsServersString, searchDomainsString);
        }

        if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
        {
            Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
            var config = new OsProxyConfig
            {
                IsAutoConfigUrlEnabled = true,
                AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
            };
            var pac = config.GetProxyAutoConfigScript();
            Log.Debug("Pac File Content " + pac);
            // The script built from the policy URL is sent only when it differs from the last one
            // sent. Without a policy URL, the cache is cleared, so a later policy with the same
            // URL is sent again.
            if (_enforcePacScript != pac)
            {
                SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, pac);
                _enforcePacScript = pac;
            }
        }
        else
        {
            _enforcePacScript = string.Empty;
        }
    }
    
    
    public void ReconnectSite(VpnProxySite site)
    {
        // After a logout no reconnect starts.
        if (!_keepConnecting)
        {
            return;
        }

        // A registered site (ProxySiteId other than -1) first loses its native gateway; after a
        // 500 ms pause its id is reset and its tunnel closed.
        if (site.ProxySiteId != -1)
        {
            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
            Thread.Sleep(500);
            site.ProxySiteId = -1;
            site.CloseTunnel(true);
            Log.Info("Reconnecting to Site: '" + site.Name + "'");
        }

        // Counted before the thread starts, so Redeploy's wait sees it at once, and uncounted in
        // finally however ConnectSite ends.
        Interlocked.Increment(ref _connectingSites);
        new Thread(() =>
        {
            try { ConnectSite(site); }
            finally { Interlocked.Decrement(ref _connectingSites); }
        }) { IsBackground = true }.Start();

        // Spaces out thread starts by 50 ms when Redeploy loops over many sites.
        Thread.Sleep(50);
    }

    private void ConnectSite(VpnProxySite site)
    {
        // A logout before the thread runs leaves no credentials, so no attempt starts.
        if (_vpnDeployment == null)
        {
            Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
            return;
        }

        while (_keepConnecting)
        {

            // site.Connect blocks. _keepConnecting is checked only between attempts, so Logout
            // does not interrupt an attempt already running; it is checked again after it.
            var result = site.Connect(_p12, _ca);

            // A logout during the attempt leaves the new tunnel unregistered and closes it.
            if (result == VpnErrorCode.None && !_keepConnecting)
            {
                Log.Info("Deployment had been aborted. Closing connection to site " + site.Name);
                site.CloseTunnel(false);
                break;
            }

            if (result == VpnErrorCode.None)
            {
                Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                // Both handles become native callback contexts: the site for control packets and
                // the device for close events. The site's is never freed here; the device's is
                // the one allocated at construction.
                var gcSite = GCHandle.Alloc(site);
                // The native id returned here is what the close callback matches and what every
                // route below refers to.
                site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr, site.Name ?? "", site.Ip4 ?? "", site.Ip6 ?? "",
                    site.Tunnel, vpnCtrlCallback, GCHandle.ToIntPtr(gcSite), 
                    vpnCloseCallback, GCHandle.ToIntPtr(_gcVpnDevice));
                Log.Info("Site '" + site.Name + "' registered in SdpProxy");
                
                
                lock (_vpnProxySites)
                {
                    // Added only after registration; the first entry ends Redeploy's wait.
                    _vpnProxySites[site.Name] = site;
                }

                Log.Info("Registering routes for '" + site.Name + "'");
                foreach (var route in site.Routes)
                {
                    var routeSplit = route.Split('/');
                    if (routeSplit[0].IndexOf(':') == -1 && site.Ip4 != null || routeSplit[0].IndexOf(':') != -1 && site.Ip6 != null)
                    {
                        AddSiteRoute(site.ProxySiteId, route);
                        Log.Debug("Site '" + site.Name + "' Static route: " + route);

                    }
                }
                foreach (var excludedRoute in site.ExcludedRoutes)
                {
                    var routeSplit = excludedRoute.Split('/');
                    if (routeSplit[0].IndexOf(':') == -1 && site.Ip4 != null || routeSplit[0].IndexOf(':') != -1 && site.Ip6 != null)
                    {
                        AddSiteExcludedRoute(site.ProxySiteId, excludedRoute);
                        Log.Debug("Site '" + site.Name + "' Excluded route: " + excludedRoute);
                    }
                }
                // Dynamic routes are added the same way as static ones.
                foreach (var dyroute in site.DynamicRoutes)
                {
                    var routeSplit = dyroute.Split('/');
                    if (routeSplit[0].IndexOf(':') == -1 && site.Ip4 != null || routeSplit[0].IndexOf(':') != -1 && site.Ip6 != null)
                    {
                        AddSiteRoute(site.ProxySiteId, dyroute);
                        Log.Debug("Site '" + site.Name + "' Dynamic route: " + dyroute);

                    }
                }
                break;
            }

            // Transient failures retry every 2 s. Certificate, server name and CRL errors end the
            // loop and leave the site unregistered.
            if (result != VpnErrorCode.BadClientCertificate && result != VpnErrorCode.BadServerCertificate &&
                result != VpnErrorCode.BadCACertificate && result != VpnErrorCode.ServerNameError && result != VpnErrorCode.CrlMissing &&
                result != VpnErrorCode.CrlCertRevoked)
            {
                Thread.Sleep(2000);
                continue;
            }

            Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
            break;
        }
    }

    public void AddSiteRoute(long siteId, string cidr)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var route = cidr.Split('/');
            Log.Debug($"Adding route {cidr} through site {siteId}");
            SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, route[0], route[1], siteId);
        }
    }

    /// <summary>
    /// Same split as AddSiteRoute; the range is registered as excluded for the gateway.
    /// </summary>
    public void AddSiteExcludedRoute(long siteId, string cidr)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var route = cidr.Split('/');
            Log.Debug($"Adding Excluded route {cidr} through site {siteId}");
            SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, route[0], route[1], siteId);
        }
    }

    /// <summary>
    /// Counterpart of AddSiteRoute, with the same "address/prefix" split.
    /// </summary>
    public void RemoveSiteRoute(long siteId, string cidr)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var route = cidr.Split('/');
            Log.Debug($"Removing route {cidr} from site {siteId}");
            SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, route[0], route[1], siteId);
        }
    }

    /// <summary>
    /// Counterpart of AddSiteExcludedRoute, with the same split.
    /// </summary>
    public void RemoveSiteExcludedRoute(long siteId, string cidr)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var route = cidr.Split('/');
            Log.Debug($"Removing Excluded route {cidr} from site {siteId}");
            SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, route[0], route[1], siteId);
        }
    }
    
    /// <summary>
    /// Blocks in sdp_proxy_run until Stop or the finalizer calls sdp_proxy_stop. A non-zero result
    /// raises an exception on this thread, and _proxyRunning is reset only after a normal return.
    /// </summary>
    private void SdpProxyLoop()
    {
        _proxyRunning = true;
        if (_proxyPtr != IntPtr.Zero)
        {
            if (SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
            {
                throw new ApplicationException("SdpProxy Aborted!");
            }
        }
        _proxyRunning = false;
    }
    
    #endregion
}
