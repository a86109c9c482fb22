/*
 * Declares P/Invoke entry points into the native library named shim. Connections there are
 * addressed by a uint handle and DNS rewrite contexts by an nint pointer. The managed shim_connect
 * packs its flat parameter list into the ConnectArgs and SpaArgs structures and passes both by
 * reference to the native shim_connect. That call returns the handle and reports errors through
 * VpnDriverError. A handle obtained from shim_connect is released with shim_disconnect.
 */
using System.Runtime.InteropServices;
using Shared.Vpn;

namespace Shared.Ssl;

public static class SslWrapper
{
    /// <summary>
    /// Resolved by the runtime's native library probing, for example as shim.dll on Windows or
    /// libshim.so on Linux.
    /// </summary>
    private const string DLLNAME = "shim";

    public enum ShimLogLevel
    {
        NoLog = -1,
        Level1 = 1,
        Level2 = 2
    }

    public enum ShimMumResult
    {
        OK = 0,
        NO_SYSTEM_DIR = -1,
        NO_DLL = -2,
        BAD_DLL = -3,
        FILTER_INIT = -4,
        UNKNOWN = -99
    }

    /// <summary>
    /// Sequential layout with the ANSI charset: fields are marshalled in declaration order and
    /// strings as narrow char pointers, so the field order must match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SpaArgs
    {
        public string mode;
        public string name;
        public string key;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ConnectArgs
    {
        public string id;
        public string hostname;
        public string ip;
        public int port;
        public int timeout;
        /// <summary>
        /// Struct bool fields marshal by default as a 4-byte Win32 BOOL, which the native struct
        /// must match.
        /// </summary>
        public bool tunnel;
        public bool dtls;
        public bool no_crl;
        public string p12;
        public string ca;
        public string realip;
        public string clientVersion;
    }

    /// <summary>
    /// The native side calls this delegate with the StdCall convention. The managed delegate passed
    /// in must stay referenced for as long as the native side may call it, or the garbage collector
    /// may collect it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void LogCallback(string output);

    [DllImport(DLLNAME, EntryPoint = "shim_connect")]
    public static extern uint shim_connect_native(
        ref ConnectArgs args,
        ref SpaArgs spa,
        out VpnDriverError vpnDriverError);

    [DllImport(DLLNAME)]
    public static extern void shim_disconnect(uint handle);

    [DllImport(DLLNAME)]
    public static extern void shim_get_last_error(uint handle, out VpnDriverError error);

    [DllImport(DLLNAME)]
    public static extern int shim_fd_read(int fd, byte[] buf, int len, int timeout);

    [DllImport(DLLNAME)]
    public static extern int shim_read(uint handle, byte[] buf, int len, int timeout);

    [DllImport(DLLNAME)]
    public static extern int shim_write(uint handle, byte[] buf, int len, int timeout);

    /// <summary>
    /// For a string return value, the marshaller copies the native char pointer and then frees it
    /// with CoTaskMemFree.
    /// </summary>
    [DllImport(DLLNAME)]
    public static extern string shim_pkcs12_create(string clientCertificate, string clientPrivateKey);

    [DllImport(DLLNAME)]
    public static extern string shim_rsa_keygen(int keySize);

    [DllImport(DLLNAME)]
    public static extern void shim_set_log_callback([MarshalAs(UnmanagedType.FunctionPtr)] LogCallback callbackPointer, ShimLogLevel logLevel);

    [DllImport(DLLNAME)]
    public static extern string shim_get_ssl_version();

    [DllImport(DLLNAME)]
    public static extern int shim_read_packet(uint handle, byte[] buf, int len, int timeout);

    [DllImport(DLLNAME)]
    public static extern int shim_unpack(byte compressionAlgorithm, byte[] inbuf, int inpos, int inlen, byte[] outbuf, int outlen);

    [DllImport(DLLNAME)]
    public static extern int shim_pack(byte compressionAlgorithm, byte[] inbuf, int inlen, byte[] outbuf, int outpos, int outlen);

    [DllImport(DLLNAME)]
    public static extern void shim_log_device(string msg);

    [DllImport(DLLNAME)]
    public static extern ShimMumResult shim_mum_enable();

    [DllImport(DLLNAME)]
    public static extern int shim_mum_add_mapping(string ip);

    [DllImport(DLLNAME)]
    public static extern int shim_mum_remove_mapping();

    [DllImport(DLLNAME)]
    public static extern nint shim_dns_rewrite_create(string dns_servers, string search_domains);

    [DllImport(DLLNAME)]
    public static extern void shim_dns_rewrite_request(nint ctx, byte[] pkt, int pktlen);

    [DllImport(DLLNAME)]
    public static extern void shim_dns_rewrite_reply(nint ctx, byte[] pkt, int pktlen);

    [DllImport(DLLNAME)]
    public static extern void shim_dns_rewrite_destroy(nint ctx);
    
    /// <summary>
    /// Flattens the arguments into the two marshalled structures; no_crl is always sent as false.
    /// </summary>
    public static uint shim_connect(
        string id,
        string hostname,
        string ip,
        int port,
        int timeout,
        bool tunnel,
        bool dtls,
        string clientP12,
        string caCertificate,
        string spaMode,
        string spaName,
        string spaKey,
        string overrideSrcIp,
        string clientVersion,
        out VpnDriverError vpnDriverError)
    {
        var connectArgs = new ConnectArgs
        {
            id = id,
            hostname = hostname,
            ip = ip,
            port = port,
            timeout = timeout,
            tunnel = tunnel,
            dtls = dtls,
            no_crl = false,
            p12 = clientP12,
            ca = caCertificate,
            realip = overrideSrcIp,
            clientVersion = clientVersion
        };

        var spaArgs = new SpaArgs
        {
            mode = spaMode,
            name = spaName,
            key = spaKey,
        };
        // ref passes pointers to these local structures, which stay valid only for the duration of
        // the call.
        return shim_connect_native(ref connectArgs, ref spaArgs, out vpnDriverError);
    }
}
