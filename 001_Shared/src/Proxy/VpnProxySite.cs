/*
 * Represents one VPN site reached through a proxy device: it chooses a gateway, opens a tunnel
 * through SslWrapper, and processes the control messages that arrive on that tunnel. Connect must
 * run first, because it sets the current gateway and tunnel handle that HandleControlPacket,
 * CheckAppHealth and SendTo use. Incoming control packets update site status, pass JSON-RPC text
 * to the device, replace the dynamic route lists, reassemble fragmented messages, and record
 * per-gateway app health that can trigger a reconnect. SendTo builds outgoing JSON-RPC control
 * packets, compressing large ones and fragmenting those too long for one 16-bit length field.
 */
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility;
using Shared.Utility.Url;
using Shared.Utility.Version;
using Shared.Vpn;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;

namespace Shared.Proxy
{
    public class VpnProxySite
    {
        [JsonPropertyName("Name")]
        public string Name { get; set; }

        /// <summary>
        /// For a string, WhenWritingDefault omits the property from the JSON when it is null.
        /// </summary>
        [JsonPropertyName(("Ip4"))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip4 { get; set; }

        [JsonPropertyName(("Ip6"))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip6 { get; set; }

        [JsonPropertyName("Routes")]
        public List<string> Routes { get; set; }

        /// <summary>
        /// Holds routes learned from ROUTES control messages. UpdateDynamicRoutes replaces the list
        /// instance each time, so a reference taken from DynamicRoutes earlier stops tracking later
        /// updates.
        /// </summary>
        private List<string> _dynamicRoutes = new List<string>();
        public List<string> DynamicRoutes
        {
            get { return _dynamicRoutes; }
        }

        [JsonPropertyName("Gateways")]
        public List<VpnGateway> Gateways { get; set; }

        [JsonPropertyName("ExcludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }

        /// <summary>
        /// Holds excluded routes learned from control messages. Like the dynamic route list,
        /// UpdateDynamicRoutes replaces this list instance rather than editing it.
        /// </summary>
        private List<string> _dynamicExcludedRoutes = new List<string>();
        public List<string> DynamicExcludedRoutes
        {
            get { return _dynamicExcludedRoutes; }
        }

        /// <summary>
        /// Holds the handle returned by shim_connect. Zero means no tunnel; Connect and CloseTunnel
        /// set it back to zero when no tunnel is open.
        /// </summary>
        private uint _tunnel;
        public uint Tunnel
        {
            get { return _tunnel; }
        }

        /// <summary>
        /// Holds the gateway chosen by the latest Connect. HandleControlPacket, CheckAppHealth and
        /// SendTo dereference it, so they rely on Connect having run.
        /// </summary>
        private VpnGateway _currentVpnGateway; 

        private string _currentHost;
        private string _currentIP;

        /// <summary>
        /// Set when the gateway sends RULES and cleared by CloseTunnel.
        /// </summary>
        private bool _tunnelRulesReady;

        private ProxyVpnDevice _vpn;

        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode SpaConfigWithMode { get; set; }

        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }

        [JsonPropertyName("ProxySiteId")]
        public long ProxySiteId { get; set; }

        private const string _debugName = "VPN Proxy Site";

        /// <summary>
        /// Control message header: byte 0 is the type, byte 1 the subtype, and bytes 2-3 the body
        /// length in big-endian order.
        /// </summary>
        private const int CTRL_MSG_HDR_SIZE = 4;
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// Fragment header that follows the control header: inner subtype, compression byte, and a
        /// 32-bit big-endian count of data bytes still to come after this fragment.
        /// </summary>
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;
        private const int TLS_RECORD_SIZE = 16 * 1024;
        /// <summary>
        /// This is 65529, so a fragment's body (its data plus the 6-byte fragment header) still
        /// fits the 16-bit length field.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = 65535 - CTRL_FRAGMENT_HDR_SIZE;

        /// <summary>
        /// This is 65539 bytes: the 4-byte header plus the largest 16-bit body. It also equals 10
        /// header bytes plus MAX_FRAGMENT_DATA_LEN.
        /// </summary>
        private const int MAX_PACKET_SIZE = 65535 + CTRL_MSG_HDR_SIZE;

        private const byte VpnTypeCtrl = 250;

        private const byte VpnSubTypeReady = 0;
        private const byte VpnSubTypeStatistics = 1;
        private const byte VpnSubTypePing = 2;
        private const byte VpnSubTypePong = 3;
        private const byte VpnSubTypeRulesInPlace = 4;
        private const byte VpnSubTypeRoutes = 5;
        private const byte VpnSubTypeIpStates = 6;
        private const byte VpnSubTypeJsonRpc = 7;
        private const byte VpnSubTypeFragment = 8;
        private const byte VpnSubTypeAppHealth = 9;

        private const byte VpnSubTypeExcludedRoutes = 10;

        private const byte Uncompressed = 0;
        private const byte ZlibCompression = 2;

        private const byte IpRouteInet4 = 4;
        private const byte IpRouteInet6 = 6;

        /// <summary>
        /// Reassembly state for VpnSubTypeFragment. A fragmentPacketPos of zero means no message is
        /// being assembled. The buffer keeps its first 5 bytes free for the rebuilt header, and
        /// fragmentTotalLength counts data bytes only.
        /// </summary>
        private byte[] fragmentPacket;
        private uint fragmentPacketPos;
        private uint fragmentTotalLength;
        private byte fragmentSubtype;
        private byte fragmentCompression;

        /// <summary>
        /// The Routes, Gateways and ExcludedRoutes lists are shared with the site, not copied, so
        /// gateway health changes made here are visible through it. ProxySiteId stays -1 until a
        /// caller assigns it; UpdateDynamicRoutes passes it to the device route calls.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
        {
            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes;
            SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
            _tunnelRulesReady = false;
            ProxySiteId = -1;
            _vpn = vpn;
        }

        /// <summary>
        /// A literal IP string is returned unchanged. Otherwise the name is resolved through
        /// DNSLookup, with 10 passed as its second argument, and one returned address is picked at
        /// random. Socket and IO errors, and AggregateExceptions whose inner exceptions are all
        /// SocketExceptions, are logged and produce an empty string; Handle rethrows other inner
        /// exceptions.
        /// </summary>
        private string Lookup(string host){
            IPAddress address;
            if (IPAddress.TryParse(host, out address)){
                return host;
            }

            try
            {
                IPHostEntry ipHostEntry;
                DNSLookup.Resolve(host, 10, out ipHostEntry);
                var rnd = new Random();
                return ipHostEntry.AddressList[rnd.Next(0, ipHostEntry.AddressList.Length)].ToString();
            }
            catch (SocketException e)
            {
                SslWrapper.shim_log_device(String.Format("lookup of {0} failed: {1}", host, e.Message));
            } 
            catch (AggregateException e)
            {
                e.Handle((x) =>
                {
                    if (x is SocketException)
                    {
                        SslWrapper.shim_log_device(String.Format("lookup of {0} failed: {1}", host, x.Message));
                        return true;
                    }

                    return false;
                });
            }
            catch (System.IO.IOException e)
            {
                SslWrapper.shim_log_device(String.Format("lookup of {0} failed: {1}", host, e.Message));
            }

            // Connect treats this empty result as an address that differs from the hostname, so
            // the hostname becomes _currentHost and the IP argument is empty.
            return "";
        }

        /// <summary>
        /// Requires a non-empty Gateways list, because Min throws on an empty sequence.
        /// </summary>
        private VpnGateway PickGateway()
        {
            //Find the best health first
            var best = this.Gateways.Min(gw => gw.AppsUnhealthy);

            //Give preference to healthier gateways
            int totalWeight = 0;
            foreach (var gw in this.Gateways)
            {
                // A gateway is eligible when it has been dead for at least 30 seconds
                // (DateTime.MinValue counts for a gateway that never failed) and reports the
                // minimum unhealthy-app count.
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 && gw.AppsUnhealthy <= best)
                {
                    totalWeight += gw.Weight;
                }
            }

            if (totalWeight > 0)
            {
                var rand = new Random();
                // Weighted draw: with eligible weights 1 and 3, totalWeight is 4 and target is 0
                // to 3. Target 0 stops at the first gateway (running sum 1 > 0); targets 1 to 3
                // reach the second (running sum 4). A gateway with weight 0 is never chosen here.
                int target = rand.Next(0, totalWeight);
                totalWeight = 0;
                foreach (var gw in this.Gateways)
                {
                    if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 && gw.AppsUnhealthy <= best)
                    {
                        totalWeight += gw.Weight;
                        if (totalWeight > target)
                        {
                            return gw;
                        }
                    }
                }
            }

            // Select the least recently used dead gateway, but if all gateways are alive, pick the healthiest one
            VpnGateway result;
            // Reached when no gateway is eligible or all eligible weights sum to zero. When best
            // is 0, the gateway with the earliest DeadAt across the whole list is taken, the
            // earlier one in list order on ties; otherwise the gateway with the fewest unhealthy
            // apps is taken.
            if (best == 0)
            {
                // Select from gateways that are not reporting unhealthy apps
                result = Gateways.Aggregate((VpnGateway)null,
                    (best, next) => (best == null || best.DeadAt > next.DeadAt) ? next : best,
                    best => best);
            }
            else
            {
                // Select the healthiest gateway
                result = Gateways.Aggregate((VpnGateway)null,
                    (best, next) => (best == null || best.AppsUnhealthy > next.AppsUnhealthy) ? next : best,
                    best => best);
            }
            return result;
        }

        /// <summary>
        /// Resets the picked gateway's health counters and DeadAt before dialing, so a new
        /// connection starts with fresh app-health data. On failure, DeadAt is set to now, which
        /// keeps the weighted draw in PickGateway away from this gateway for 30 seconds, and the
        /// site is reported Down. Any handle returned along with an error is disconnected. Returns
        /// the driver error code, which is None on success.
        /// </summary>
        public VpnErrorCode Connect(string p12, string ca)
        {
            // We are attempting to pick the least recently used dead gateway to avoid using stale spa creds for a gateway
            _currentVpnGateway = PickGateway();
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;

            _currentIP = Lookup(_currentVpnGateway.Hostname);
            // _currentHost is the hostname only when it differs from the address being used; for a
            // gateway given as a literal IP it is empty.
            _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";
            Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

            var driverError = new VpnDriverError();
            // The arguments 30 and true are passed as given. DTLS is selected when the gateway
            // protocol is exactly "dtls". SPA mode, name and key are null when SpaConfigWithMode
            // is not set.
            _tunnel = SslWrapper.shim_connect(this.Name,
                                              _currentHost,
                                              _currentIP,
                                              _currentVpnGateway.Port,
                                              30,
                                              true,
                                              _currentVpnGateway.Protocol.Equals("dtls"),
                                              p12,
                                              ca,
                                              SpaConfigWithMode?.Mode.ToLower(),
                                              SpaConfigWithMode?.Name,
                                              SpaConfigWithMode?.Key,
                                              null,
                                              ApplicationVersion.Current().Version,
                                              out driverError);
            
            if (_tunnel == 0 || driverError.VpnErrorCode != VpnErrorCode.None)
            {
                _currentVpnGateway.DeadAt = DateTime.Now;
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, driverError.VpnErrorCode);
                Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {driverError.ToLogString()}"));
                if (_tunnel != 0)
                {
                    SslWrapper.shim_disconnect(_tunnel);
                    _tunnel = 0;
                }
            }
            else
            {
                // The site is reported as Connected here; the Up status is set later, when the
                // READY control message arrives.
                _vpn.SetSiteStatus(
                    Name,
                    _currentVpnGateway.Id,
                    _currentHost,
                    _currentIP,
                    VpnSiteStatus.Connected,
                    VpnErrorCode.None);

                Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));

            }
            return driverError.VpnErrorCode;
        }

        /// <summary>
        /// Only writes a log entry; the tunnel stays open until CloseTunnel is called.
        /// </summary>
        public void Logout()
        {
            if (_tunnel != 0)
            {
                Log.Info(_debugName.CreateCallerLog(($"Logging out from Site '{Name}'")));
            }
        }

        /// <summary>
        /// Calling it when no tunnel is open only resets the rules flag, resends Down when
        /// sendStatus is true, and returns. The field is cleared before shim_disconnect is called.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
            {
                _vpn.SetSiteStatus(this.Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None);
            }
            _tunnelRulesReady = false;
            if (_tunnel == 0)
            {
                return;
            }
            Log.Info(_debugName.CreateCallerLog(($"Closing VpnTunnel from Site '{Name}'")));

            var tunnel = _tunnel;
            _tunnel = 0;
            SslWrapper.shim_disconnect(tunnel);
        }

        private static bool IsIP4Routeable(byte[] addr)
        {
            // Forbid default route and loopback
            if (addr[0] == 0 || addr[0] == 127) return false;

            // Forbid broadcast
            if (addr[0] == 0xff && addr[1] == 0xff && addr[2] == 0xff && addr[3] == 0xff) return false;

            // Forbid multicast and experimental
            if ((addr[0] & 0xF0) == 0xE0) return false;

            // Forbid link local addr
            if (addr[0] == 0xA9 && addr[1] == 0xFE) return false;

            return true;
        }

        /// <summary>
        /// Expects 16 bytes. For fe80::/10, the second byte is 0x80 to 0xBF, which gives 0x80 after
        /// masking with 0xc0. Teredo matches bytes 20 01 00 00, and 6to4 matches 20 02.
        /// </summary>
        private static bool IsIP6Routeable(byte[] addr)
        {
            // Forbid multicast
            if (addr[0] == 0xff) return false;

            // Forbid link local and site local
            if (addr[0] == 0xfe && ((addr[1] & 0xc0) == 0x80)) return false;

            // Forbid generic IPv4 proxies: Teredo (2001::/32) and 6to4 (2002::/16)
            if (addr[0] == 0x20 && ((addr[1] == 0x01 && addr[2] == 0 && addr[3] == 0) || addr[1] == 0x02)) return false;

            // Forbid loopback
            int i;
            // i ends as the index of the first nonzero byte. i equal to 16 means ::, and i equal
            // to 15 with a last byte of 1 means ::1.
            for (i = 0; i < 16; i++) if (addr[i] != 0) break;
            if (i == 16 || (i == 15 && addr[15] == 1)) return false;

            return true;
        }

        /// <summary>
        /// Dispatches on the subtype in byte 1. When checkHeader is true, the big-endian length in
        /// bytes 2-3 must equal len minus the 4-byte header. Otherwise the body is everything after
        /// the header, which is how reassembled fragments, whose length bytes are zero, are passed
        /// back in. Packets shorter than the header are ignored.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            int bodyLength;

            if (len < CTRL_MSG_HDR_SIZE)
            {
                return;
            }

            if (checkHeader == true)
            {
                // Example: length bytes 0x01 0x02 give 258, so len must be 262.
                bodyLength = (packet[2] * 256 + packet[3]);
                if (CTRL_MSG_HDR_SIZE + bodyLength != len)
                {
                    Log.Info(_debugName.CreateCallerLog(("Invalid control packet.")));
                    return;
                }
            }
            else
            {
                bodyLength = len - CTRL_MSG_HDR_SIZE;
            }

            switch (packet[1])
            {
                case VpnSubTypeReady:
                    Log.Debug(_debugName.CreateCallerLog("READY"));
                    // Moves the site from Connected to Up, using the gateway id, host and IP saved
                    // by Connect.
                    _vpn.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None);
                    break;

                case VpnSubTypeStatistics:
                    break;

                case VpnSubTypePing:
                    Log.Debug(_debugName.CreateCallerLog("PING"));
                    // The PING packet is echoed back with the same length, changed only in its
                    // subtype byte.
                    packet[1] = VpnSubTypePong;
                    SslWrapper.shim_write(_tunnel, packet, len, 0);
                    Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));
                    break;

                case VpnSubTypePong:
                    Log.Debug(_debugName.CreateCallerLog("PONG"));
                    break;

                case VpnSubTypeRulesInPlace:
                    Log.Debug(_debugName.CreateCallerLog("RULES"));
                    // Indicates that rules are in place
                    if (!_tunnelRulesReady)
                    {
                        _tunnelRulesReady = true;
                    }

                    break;

                case VpnSubTypeIpStates:
                    Log.Debug(_debugName.CreateCallerLog("IPSTATES"));

                    break;

                case VpnSubTypeJsonRpc:
                    Log.Debug(_debugName.CreateCallerLog("JSONRPC"));
                    // The body needs at least the compression byte and one byte of text.
                    if (bodyLength < 2)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Empty JSONRPC Packet."));
                        break;
                    }
                    else
                    {
                        // Byte 4 is the compression flag and the text follows from byte 5, so
                        // bodyLength is reduced by one to cover only the text.
                        byte compression = packet[4];
                        Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));
                        byte[] data = packet;
                        int pos = 5;
                        --bodyLength;

                        if (compression != Uncompressed)
                        {
                            if (compression == ZlibCompression)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));
                                // The output buffer is 64 times the compressed size; for example,
                                // 200 compressed bytes give a 12,800-byte buffer. shim_unpack's
                                // result becomes the text length, and a negative result drops the
                                // message.
                                byte[] newdata = new byte[bodyLength * 64];
                                bodyLength = SslWrapper.shim_unpack(compression, data, pos, bodyLength, newdata, newdata.Length);

                                if (bodyLength < 0)
                                {
                                    Log.Debug(_debugName.CreateCallerLog("Failed to unpack SendTo"));
                                    return;
                                }
                                else
                                {
                                    data = newdata;
                                    pos = 0;
                                }
                            }
                            else
                            {
                                Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                                return;
                            }
                        }
                        // data and pos now point either to the original packet from byte 5 or to
                        // the unpacked buffer from byte 0.
                        _vpn.SendTo(Name, Encoding.UTF8.GetString(data, pos, bodyLength));
                    }
                    break;

                case VpnSubTypeRoutes:
                case VpnSubTypeExcludedRoutes:

                    Log.Debug(_debugName.CreateCallerLog("ROUTES"));
                    // Route messages are ignored unless entitlement-based routing is on, and the
                    // dynamic route lists then stay unchanged.
                    if (!EntitlementBasedRouting)
                    {
                        break;
                    }
                    // An empty body is read as uncompressed with no routes, which makes
                    // UpdateDynamicRoutes withdraw every dynamic route of that kind.
                    byte routesCompression = (bodyLength > 0) ? packet[4] : (byte)0;
                    Log.Debug(_debugName.CreateCallerLog($"Compression '{routesCompression}'"));
                    byte[] routesData = packet;
                    int routesPos = 5;
                    int remainingLength = ((bodyLength > 0) ? (bodyLength - 1) : 0);

                    if (routesCompression != Uncompressed)
                    {
                        if (routesCompression == ZlibCompression)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));
                            byte[] newdata = new byte[remainingLength * 64 /* maxuncomprlen */];
                            remainingLength = SslWrapper.shim_unpack(routesCompression, routesData, routesPos, remainingLength, newdata, newdata.Length);

                            if (remainingLength < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                                return;
                            }
                            else
                            {
                                routesData = newdata;
                                routesPos = 0;
                            }
                        }
                        else
                        {
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            return;
                        }
                    }

                    List<string> newRoutes = new List<string>();

                    int end = (remainingLength + routesPos);
                    // A truncated entry or an unknown family stops parsing, but the routes
                    // gathered so far are still applied after the loop.
                    while (routesPos < end)
                    {
                        if ((routesPos + 2) > end)
                            {
                            Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {routesPos}/{end}"));
                            break;
                        }
                        byte af = routesData[routesPos];
                        int masklen = routesData[routesPos + 1];
                        routesPos += 2;

                        string newroute = null;
                        // A mask length above 32 falls through to the illegal-family branch and
                        // ends parsing. Entries with mask 0, an unroutable address, or no site Ip4
                        // are skipped, but their bytes are still consumed.
                        if (af == IpRouteInet4 && masklen < 33)
                        {
                            if ((routesPos + 4) > end)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {routesPos}/{end}"));
                                break;
                            }

                            byte[] addr = new byte[4];
                            System.Array.Copy(routesData, routesPos, addr, 0, 4);

                            if (IsIP4Routeable(addr) && Ip4 != null && masklen > 0)
                            {
                                newroute = new IPAddress(addr)?.ToString() + "/" + masklen.ToString();
                            }
                            routesPos += 4;
                        }
                        else if (af == IpRouteInet6 && masklen < 129)
                        {
                            if ((routesPos + 16) > end)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {routesPos}/{end}"));
                                break;
                            }

                            byte[] addr = new byte[16];
                            System.Array.Copy(routesData, routesPos, addr, 0, 16);

                            // The IPv6 rules match the IPv4 ones: mask 1 to 128, a routeable
                            // address, and a site Ip6.
                            if (IsIP6Routeable(addr) && Ip6 != null && masklen > 0)
                            {
                                newroute = new IPAddress(addr)?.ToString() + "/" + masklen.ToString();
                            }
                            routesPos += 16;
                        }
                        else
                        {
                            Log.Debug(_debugName.CreateCallerLog("Got illegal address family"));
                            break;
                        }

                        if (newroute != null)
                        {
                            // A route repeated within one message is kept only once.
                            if (!newRoutes.Exists(x => x.Equals(newroute)))
                            {
                                newRoutes.Add(newroute);
                                Log.Debug("Got dynamic route: " + newroute);
                            }
                        }
                    }
                    // packet[1] still holds the original subtype, including for reassembled
                    // fragments, so it selects the excluded list or the normal list.
                    UpdateDynamicRoutes(newRoutes, packet[1] == VpnSubTypeExcludedRoutes);
                    break;

                case VpnSubTypeFragment:
                    {
                        // Fragment layout after the 4-byte header: byte 4 is the inner subtype,
                        // byte 5 the compression, bytes 6-9 the big-endian count of data bytes
                        // left after this fragment, and the data starts at byte 10. A body with no
                        // data resets any reassembly in progress.
                        if (bodyLength <= CTRL_FRAGMENT_HDR_SIZE)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Too short fragment"));
                            this.fragmentPacketPos = 0;
                            this.fragmentPacket = null;
                        }
                        else
                        {
                            var totaldatalen = GetUInt32(packet, 6);
                            var thisdatalen = (uint)(bodyLength - CTRL_FRAGMENT_HDR_SIZE);
                            // This counts the bytes left including this fragment. Example: 100000
                            // data bytes sent as 65529 then 34471. The first fragment carries
                            // 34471, giving 100000, which becomes fragmentTotalLength. The second
                            // carries 0, giving 34471, which matches 100000 minus the 65529
                            // already stored.
                            ulong remainingdatalen = (ulong)totaldatalen + thisdatalen;
                            if (this.fragmentPacketPos == 0)
                            {
                                // Caps the total so that the 5 header bytes plus the data stay
                                // within int range for the array and for the length of the
                                // recursive call.
                                if (remainingdatalen > (ulong)(int.MaxValue - 5))
                                {
                                    Log.Debug(_debugName.CreateCallerLog("Fragmented message too large"));
                                    this.fragmentPacket = null;
                                    return;
                                }
                                this.fragmentSubtype = packet[4];
                                this.fragmentCompression = packet[5];
                                this.fragmentTotalLength = (uint)remainingdatalen;
                                // The buffer starts at the first fragment's size plus 5 header
                                // bytes and grows in EnsureFragmentCapacity.
                                this.fragmentPacket = new byte[5 + thisdatalen];
                            }
                            else if ((packet[4] != this.fragmentSubtype)
                                     || (packet[5] != this.fragmentCompression)
                                     || ((ulong)(this.fragmentTotalLength - this.fragmentPacketPos) != remainingdatalen))
                            {
                                // A fragment whose subtype, compression or remaining count
                                // disagrees with the stored state discards the whole partial
                                // message.
                                Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));
                                this.fragmentPacketPos = 0;
                                this.fragmentPacket = null;
                                return;
                            }
                            EnsureFragmentCapacity(5 + this.fragmentPacketPos + thisdatalen);
                            // Data taken from packet byte 10 is stored after the 5 reserved header
                            // bytes.
                            System.Array.Copy(packet, 10, this.fragmentPacket, 5 + fragmentPacketPos, thisdatalen);
                            this.fragmentPacketPos += thisdatalen;

                            if (this.fragmentPacketPos == this.fragmentTotalLength)
                            {
                                // Once all data has arrived, the reserved bytes are filled in as
                                // an ordinary control packet and handled recursively with
                                // checkHeader false. The JSON-RPC or ROUTES branch then reads the
                                // compression from byte 4 and the data from byte 5.
                                this.fragmentPacket[0] = VpnTypeCtrl;
                                this.fragmentPacket[1] = this.fragmentSubtype;
                                this.fragmentPacket[2] = this.fragmentPacket[3] = 0; // Reassembled packet never has a ctrl header
                                this.fragmentPacket[4] = this.fragmentCompression;

                                HandleControlPacket(this.fragmentPacket, 5 + (int)this.fragmentTotalLength);

                                this.fragmentPacketPos = 0;
                                this.fragmentPacket = null;
                            }
                        }
                    }
                    break;

                case VpnSubTypeAppHealth:
                    // App health is recorded only when more than one gateway is configured. The
                    // 9-byte body is one skipped byte, then a big-endian total app count at bytes
                    // 5-8 and an unhealthy count at bytes 9-12. Any other length is rejected.
                    if (Gateways.Count > 1)
                    {
                        if (bodyLength == 9)
                        {
                            _currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
                            _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
                            _currentVpnGateway.AppsHealthTime = DateTime.Now;
                            Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));

                            if (!CheckAppHealth())
                            {
                                // A false result hands the site back to the device for
                                // reconnection, and PickGateway then prefers gateways with fewer
                                // unhealthy apps.
                                _vpn.ReconnectSite(this);
                            }
                        }
                        else
                        {
                            Log.Warn(_debugName.CreateCallerLog(("Bad apphealth message")));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Clears health reports older than 600 seconds, so a gateway whose report expired counts
        /// as 0 unhealthy. It then returns false when another gateway, dead for more than 120
        /// seconds or never failed, reports fewer unhealthy apps than the current one. Example: the
        /// current gateway reports 3, and a gateway with DeadAt at DateTime.MinValue reports 0, so
        /// the result is false.
        /// </summary>
        public bool CheckAppHealth()
        {
            DateTime now = DateTime.Now;

            //Reset out-of-date app counts
            foreach (var gw in Gateways)
            {
                if (gw.AppsHealthTime > DateTime.MinValue)
                {
                    var timeDelta = now.Subtract(gw.AppsHealthTime);
                    if (timeDelta.TotalSeconds > 600)
                    {
                        Log.Info(_debugName.CreateCallerLog(($"Reset AppHealth for gateway with id '{gw.Id}'")));
                        gw.AppsTotal = 0;
                        gw.AppsUnhealthy = 0;
                        gw.AppsHealthTime = DateTime.MinValue;
                    }
                }
            }

            //Make sure no gateway is considered alive if there is a gateway that's healthier
            foreach (var gw in Gateways)
            {
                var deadSeconds = now.Subtract(gw.DeadAt).TotalSeconds;

                if (deadSeconds > 120 && gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                {
                    Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Grows to at least needed, doubling when doubling is larger, but never past 5 plus the
        /// announced total. Example: length 65534, needed 100005, total 100000: the max gives
        /// 131068 and the cap gives 100005.
        /// </summary>
        private void EnsureFragmentCapacity(uint needed)
        {
            if (this.fragmentPacket.Length < needed)
            {
                long grown = Math.Min(Math.Max((long)needed, (long)this.fragmentPacket.Length * 2), 5L + this.fragmentTotalLength);
                System.Array.Resize(ref this.fragmentPacket, (int)grown);
            }
        }

        /// <summary>
        /// Reads four bytes as a big-endian unsigned integer; for example, 00 01 00 02 gives 65538.
        /// </summary>
        private uint GetUInt32(byte[] buffer, int pos)
        {
            return ((uint)buffer[pos] << 24) | ((uint)buffer[pos + 1] << 16) | ((uint)buffer[pos + 2] << 8) | buffer[pos + 3];
        }

        /// <summary>
        /// Diffs the new list against the previous dynamic list of the same kind. Routes that
        /// disappeared are removed from the device, and new routes not already among the static
        /// Routes are added; the new list then replaces the stored one. Example: old {A, B} and new
        /// {B, C} remove A and add C.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes, bool excluded) {
            List<string> to_update = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;
            foreach (var route in to_update)
            {
                if(! routes.Exists(x => x.Equals(route))){
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was removed, removing from SdpProxy"));
                    if (excluded){
                        _vpn.RemoveSiteExcludedRoute(ProxySiteId, route);
                    } else {
                        _vpn.RemoveSiteRoute(ProxySiteId, route);
                    }
                }
            }

            foreach(var route in routes)
            {
                if(! to_update.Exists(x => x.Equals(route)) &&
                     ! Routes.Exists(x => x.Equals(route))){
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was added, updating in SdpProxy"));
                    if (excluded)
                    {
                        _vpn.AddSiteExcludedRoute(ProxySiteId, route);
                    } else {
                        _vpn.AddSiteRoute(ProxySiteId, route);
                    }
                }
            }

            if (excluded) {
                _dynamicExcludedRoutes = routes;
            } else {
                _dynamicRoutes = routes;
            }
        }

        /// <summary>
        /// Builds a JSON-RPC control packet: the 4-byte header, a compression byte, then UTF-8
        /// text. Returns true only when each write reports every byte written.
        /// </summary>
        public bool SendTo(string msg)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg);
            int pktlen = data.Length;
            byte[] packet = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + pktlen];

            packet[0] = VpnTypeCtrl;
            packet[1] = VpnSubTypeJsonRpc;
            packet[4] = Uncompressed;

            System.Buffer.BlockCopy(data, 0, packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, pktlen);

            // Text over 100 bytes is zlib-packed into the packet after the 5 header bytes, with
            // the original length as the output limit. Only a positive result switches the packet
            // to zlib with the packed length.
            if (pktlen > 100)
            {
                int res = SslWrapper.shim_pack(ZlibCompression, data, pktlen, packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE/*reserve first messages for header values*/, pktlen);
                if (res > 0)
                {
                    pktlen = res;
                    packet[4] = ZlibCompression;
                }
            }

            // From here on, pktlen is the body length: the compression byte plus the payload.
            pktlen += CTRL_COMPRESSION_HDR_SIZE;
            bool ret = false;

            // DTLS packets larger than TLS_RECORD_SIZE are not sent
            // For TLS, use fragmentation above 65535
            if (pktlen + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                // Over DTLS, a message whose full size exceeds one 16 KiB TLS record is refused
                // instead of fragmented.
                Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {pktlen + CTRL_MSG_HDR_SIZE}"));
                return false;
            }
            else if (pktlen <= 65535)
            {

                // Writes the body length as big-endian 16 bits; for example, a body of 300 gives
                // bytes 1 and 44.
                packet[2] = (byte)(pktlen / 256);
                packet[3] = (byte)(pktlen % 256);

                ret = (SslWrapper.shim_write(_tunnel, packet, CTRL_MSG_HDR_SIZE + pktlen, 0) ==
                        CTRL_MSG_HDR_SIZE + pktlen);
            }
            else
            {
                ret = true;
                int pos = 0;
                // Removes the compression byte from the count. Each fragment carries that byte in
                // its own header byte 5, and the data is read from packet byte 5.
                pktlen--;

                var fragmentPacket = new byte[MAX_PACKET_SIZE];
                while (pos < pktlen)
                {
                    fragmentPacket[0] = VpnTypeCtrl;
                    fragmentPacket[1] = VpnSubTypeFragment;

                    // Example: 70000 payload bytes go out as 65529 bytes with a rest of 4471, then
                    // 4471 bytes with a rest of 0, which matches the receiver's remaining-count
                    // check.
                    int thislen = (pktlen - pos);
                    if (thislen > MAX_FRAGMENT_DATA_LEN)
                    {
                        thislen = MAX_FRAGMENT_DATA_LEN;
                    }

                    fragmentPacket[2] = (byte)((thislen + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    fragmentPacket[3] = (byte)((thislen + CTRL_FRAGMENT_HDR_SIZE) % 256);

                    fragmentPacket[4] = VpnSubTypeJsonRpc;
                    fragmentPacket[5] = packet[4];

                    int rest = (pktlen - pos - thislen);
                    fragmentPacket[6] = (byte)((rest >> 24) & 255);
                    fragmentPacket[7] = (byte)((rest >> 16) & 255);
                    fragmentPacket[8] = (byte)((rest >> 8) & 255);
                    fragmentPacket[9] = (byte)(rest & 255);

                    System.Array.Copy(packet, 5 + pos, fragmentPacket, 10, thislen);

                    // A short write stops the loop and makes SendTo return false.
                    if (SslWrapper.shim_write(this._tunnel, fragmentPacket, (10/*fragment header*/ + thislen), 0) != (10/*fragment header*/ + thislen))
                    {
                        ret = false;
                        break;
                    }
                    pos += thislen;
                }
            }
            return ret;
        }
    }
}
