using System.Runtime.InteropServices;

namespace Shared.Proxy;

/// <summary>
/// P/Invoke bindings to the native SDP proxy in the "shim" library: a local HTTP proxy and PAC
/// server that carries the proxied traffic over the sites' shim tunnel handles. The proxy is a
/// nint handle; gateway ids are longs.
/// </summary>
public static class SdpProxyWrapper
{
    private const string DLLNAME = "shim";

    /// <summary>
    /// A control packet (first byte 250) read from a gateway tunnel; buf holds len bytes, header
    /// included, for the duration of the call only. param is the context given with the gateway.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);

    /// <summary>
    /// The tunnel of a gateway failed; param is the device context given with the gateway.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void VpnCloseCallback(long id, IntPtr param);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ProxyLogCallback(string message, int level);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ProxyErrorCallback(string message, IntPtr param);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ProxyPacCallback(string pacUrl);

    [DllImport(DLLNAME)]
    public static extern nint sdp_proxy_new();

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_free(nint proxy);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_set_listen_host(nint proxy, string host);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_set_pac_listen_host(nint proxy, string host);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_set_listen_port_range(nint proxy, ushort port, sbyte count);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_set_pac_listen_port_range(nint proxy, ushort port, sbyte count);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_set_logcallback(nint proxy, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyLogCallback callback, int level);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_set_errorcallback(nint proxy, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyErrorCallback callback, IntPtr param);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_set_paccallback(nint proxy, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyPacCallback callback);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_set_current_pac_script(nint proxy, string pacScript);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_update_current_pac_script(nint proxy, string pacScript);

    /// <summary>
    /// The upstream proxy, as "host:port".
    /// </summary>
    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_set_default_proxy(nint proxy, string hostAndPort);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_add_noproxy_regexp(nint proxy, string regexp);

    /// <summary>
    /// Blocks until sdp_proxy_stop; 0 on a normal stop.
    /// </summary>
    [DllImport(DLLNAME)]
    public static extern int sdp_proxy_run(nint proxy);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_stop(nint proxy);

    /// <summary>
    /// Drops every gateway and route.
    /// </summary>
    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_reset(nint proxy);

    /// <summary>
    /// Registers a site's tunnel and returns its gateway id.
    /// </summary>
    [DllImport(DLLNAME)]
    public static extern long sdp_proxy_add_gateway(nint proxy, string name, string ip4, string ip6, uint tunnel,
        [MarshalAs(UnmanagedType.FunctionPtr)] VpnCtrlCallback ctrlCallback, IntPtr ctrlParam,
        [MarshalAs(UnmanagedType.FunctionPtr)] VpnCloseCallback closeCallback, IntPtr closeParam);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_del_gateway(nint proxy, long id);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_add_route(nint proxy, string address, string maskLength, long id);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_del_route(nint proxy, string address, string maskLength, long id);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_add_excluded_route(nint proxy, string address, string maskLength, long id);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_del_excluded_route(nint proxy, string address, string maskLength, long id);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_add_dns_server(nint proxy, string server);

    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_add_dns_search_domain(nint proxy, string domain);

    /// <summary>
    /// Comma-joined DNS servers and comma-joined "dns.server.&lt;ip&gt;.&lt;domain&gt;" rules.
    /// </summary>
    [DllImport(DLLNAME)]
    public static extern void sdp_proxy_setup_dns_rewriter(nint proxy, string dnsServers, string stickyEntries);
}
