/*
 * Exercises the TLS socket, the plain socket and the proxy device against in-process TLS servers.
 * MakeCa, Issue and ServerCertificate build a short-lived CA and leaf certificates for localhost
 * and the loopback address. ServeAsync accepts one connection, completes the server handshake and
 * hands the stream to a per-test conversation. Control frames gateway control messages as a 250
 * marker, a subtype and a big-endian 16-bit length. The proxy-device test deploys a site that
 * points at such a server, checks the PAC script and a compressed upstream request, and then
 * serves a second connection to see the device reconnect and close it on logout.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Provider;
using Shared.Proxy;
using Shared.Ssl;
using Shared.Ssl.Exceptions;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The native shim stand-in (libshim.so) through the classes that call it. Its proxy device is the
/// process's one, as is the one of the gateway tests, so they do not run side by side.
/// </summary>
[Collection("SecureStorage")]
public class NativeShimTests
{
    /// <summary>
    /// Upper bound on every awaited server task and event, so a hung handshake fails the test
    /// instead of blocking it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    internal static X509Certificate2 MakeCa()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as a critical CA with no path length limit; the zero is ignored
        // because the second argument is false.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>
    /// Signs a leaf certificate for name with the caller's key; the 8 random bytes become the
    /// serial number.
    /// </summary>
    private static X509Certificate2 Issue(X509Certificate2 ca, RSA key, string name)
    {
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(name);
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // The one-hour window either side of now stays inside the CA's one-day validity, which
        // CertificateRequest.Create requires of an issued certificate.
        return request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), RandomNumberGenerator.GetBytes(8));
    }

    internal static X509Certificate2 ServerCertificate(X509Certificate2 ca)
    {
        var key = RSA.Create(2048);
        // Issue returns a certificate without the private key, so it is attached here; the server
        // handshake cannot run without it.
        return Issue(ca, key, "localhost").CopyWithPrivateKey(key);
    }

    /// <summary>
    /// Accepts one TLS connection (asking for a client certificate) and hands it to talk.
    /// </summary>
    internal static async Task ServeAsync(TcpListener listener, X509Certificate2 certificate, Func<SslStream, Task> talk)
    {
        using var client = await listener.AcceptTcpClientAsync();
        // The validation callback accepts any client certificate, so the handshake never fails on
        // the client side's identity; tests that care read RemoteCertificate afterwards.
        await using var tls = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate, ClientCertificateRequired = true });
        await talk(tls);
    }

    [Fact]
    public async Task SslSocketTalksToAServerOfThePinnedCa()
    {
        var ca = MakeCa();
        // TcpListener.Create binds a dual-mode IPv6 socket on a free port, so "localhost" is
        // accepted whether it resolves to ::1 or 127.0.0.1.
        var listener = TcpListener.Create(0);
        listener.Start();
        var server = ServeAsync(listener, ServerCertificate(ca), async tls =>
        {
            var ping = new byte[4];
            await tls.ReadExactlyAsync(ping);
            await tls.WriteAsync(Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(ping).ToUpperInvariant()));
        });

        // The client stores its CA as base64 DER; the host name is checked against the certificate.
        using var socket = new SslSocket(new Uri($"https://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}"),
            Convert.ToBase64String(ca.RawData), null, timeout: 5);
        socket.Connect();
        socket.Send(Encoding.ASCII.GetBytes("ping"));

        Assert.Equal("PING", Encoding.ASCII.GetString(socket.Read()));
        // Awaiting the server surfaces any exception from its handshake or its echo.
        await server.WaitAsync(Wait);
    }

    [Fact]
    public void SslSocketRefusesAServerOfAnotherCa()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The server's chain comes from one fresh CA while the client pins a second, unrelated one
        // as PEM, so the chain cannot validate.
        _ = ServeAsync(listener, ServerCertificate(MakeCa()), _ => Task.CompletedTask);

        using var socket = new SslSocket(new Uri($"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}"),
            MakeCa().ExportCertificatePem(), null, timeout: 5);

        // The test requires the exception's CA flag to be set for this chain mismatch.
        Assert.True(Assert.Throws<CertificateInvalidException>(() => socket.Connect(null)).CA);
    }

    [Fact]
    public void SocketConnectToAClosedPortFails()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener leaves a port that nothing listens on, so the connect is refused
        // and must surface as an IOException.
        listener.Stop();

        using var socket = new SocketCommunication(new Uri($"http://127.0.0.1:{port}"), 5, "test");

        Assert.Throws<IOException>(() => socket.Connect());
    }

    /// <summary>
    /// A key pair from SslProvider, its public key signed by the CA, and the PKCS#12 it makes.
    /// </summary>
    private static (string P12, X509Certificate2 Certificate) ClientPkcs12(X509Certificate2 ca)
    {
        var provider = new SslProvider();
        var pair = provider.GenerateKeyPair();
        using var publicKey = RSA.Create();
        // Only the PEM public key leaves the provider; it is imported so the test CA can sign it,
        // and the provider then pairs its own private key with the signed certificate to build the
        // PKCS#12.
        publicKey.ImportFromPem(pair.PublicKey);
        var certificate = Issue(ca, publicKey, "user");
        return (provider.CreateCertificate(pair, certificate.ExportCertificatePem()), certificate);
    }

    private sealed class RecordingProxyAutoConfig : IProxyAutoConfig
    {
        public readonly TaskCompletionSource<string> PacUrl = new();
        public OsProxyConfig GetOsProxyConfig() => new();
        /// <summary>
        /// TrySetResult keeps the first AutoConfigUrl the device sets and ignores any later call.
        /// </summary>
        public void SetOsProxyConfig(OsProxyConfig config) => PacUrl.TrySetResult(config.AutoConfigUrl);
    }

    /// <summary>
    /// Example: subtype 7 with a 10-byte body gives 250, 7, 0, 10 followed by the body; the two
    /// length bytes leave room for at most 65535 body bytes.
    /// </summary>
    internal static byte[] Control(byte subtype, byte[] body) => [250, subtype, (byte)(body.Length >> 8), (byte)body.Length, .. body];

    [Fact]
    public async Task ProxyDeviceTalksToAGatewayThroughItsTunnelAndReconnects()
    {
        var ca = MakeCa();
        var (p12, clientCertificate) = ClientPkcs12(ca);
        var serverCertificate = ServerCertificate(ca);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var gatewayRequest = new TaskCompletionSource<(string Thumbprint, byte[] Packet)>();
        var gateway = ServeAsync(listener, serverCertificate, async tls =>
        {
            await tls.WriteAsync(Control(0, []));
            // The first body byte is the compression byte, 0 here so the JSON is sent as is; the
            // device must raise it as a control-channel message.
            await tls.WriteAsync(Control(7, [0, .. "{\"jsonrpc\":\"2.0\",\"method\":\"display-message\",\"params\":{}}"u8]));
            var header = new byte[4];
            await tls.ReadExactlyAsync(header);
            // The body length is read big-endian from header bytes 2 and 3, the same layout
            // Control writes.
            var body = new byte[header[2] << 8 | header[3]];
            await tls.ReadExactlyAsync(body);
            // The recorded thumbprint is that of the certificate the device presented; when this
            // lambda returns, the stream closes, which the test later treats as the gateway
            // dropping the tunnel.
            gatewayRequest.SetResult((tls.RemoteCertificate!.GetCertHashString(), [.. header, .. body]));
        });
        var autoConfig = new RecordingProxyAutoConfig();
        var portBase = (ushort)Random.Shared.Next(20000, 32000); // below the ports the system hands out for connections
        var device = new ProxyVpnDevice(autoConfig, listenPort: portBase, listenPacScriptPort: (ushort)(portBase + 10));
        // A blocking collection lets the test thread wait with a timeout for events raised on the
        // device's own threads.
        var messages = new BlockingCollection<(string Site, JsonNode Message)>();
        device.OnControlChannelMessageReceived += (site, message) => messages.Add((site, message));

        // Deploy runs on a pool thread so it can be bounded by Wait; the configuration names one
        // site with one route and one gateway at the listener's address.
        await Task.Run(() => device.Deploy($$"""
            {"sites":[{"name":"site1","ip4":"10.1.0.2","routes":["10.2.0.0/16"],
              "gateways":[{"id":"gw1","address":"127.0.0.1:{{((IPEndPoint)listener.LocalEndpoint).Port}}","protocol":"tls","weight":1}]}],
             "searchDomains":["corp.test"]}
            """, p12, Convert.ToBase64String(ca.RawData))).WaitAsync(Wait);
        // The first event is the gateway's display-message, tagged with the site name rather than
        // the gateway id.
        Assert.True(messages.TryTake(out var received, Wait));
        Assert.Equal(("site1", "display-message"), (received.Site, received.Message["method"]!.GetValue<string>()));

        // The PAC script sends the site's routes and search domains to the HTTP proxy, which
        // forwards plain requests (here: for the PAC script itself).
        var pacUrl = new Uri(await autoConfig.PacUrl.Task.WaitAsync(Wait));
        // The PAC script names the HTTP proxy as "PROXY localhost:port"; the regex pulls out that
        // port to connect to the proxy directly.
        using var proxyClient = new TcpClient("127.0.0.1", int.Parse(Regex.Match(await new HttpClient().GetStringAsync(pacUrl), "PROXY localhost:(\\d+)").Groups[1].Value));
        // An absolute-form request is how a client asks a proxy to forward, here back to the PAC
        // server.
        await proxyClient.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"GET http://127.0.0.1:{pacUrl.Port}/proxy.pac HTTP/1.1\r\nHost: x\r\n\r\n"));
        // ReadToEnd needs the proxy to close the connection after the response.
        var pac = await new StreamReader(proxyClient.GetStream()).ReadToEndAsync().WaitAsync(Wait);
        Assert.StartsWith("HTTP/1.1 200 OK", pac);
        Assert.Contains("[\"10.2.0.0\", \"255.255.0.0\"]", pac);
        Assert.Contains("\"corp.test\"", pac);

        // Over 100 bytes, so the request goes out zlib-packed (compression byte 2).
        var login = $"{{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"login\",\"params\":{{\"claimsToken\":\"{new string('a', 200)}\"}}}}";
        device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "site1", Message = JsonDocument.Parse(login) });
        var (thumbprint, packet) = await gatewayRequest.Task.WaitAsync(Wait);
        // Matching thumbprints show the device authenticated with the certificate from the PKCS#12
        // it was given.
        Assert.Equal(clientCertificate.Thumbprint, thumbprint);
        // Bytes 2 and 3 hold the length and are skipped; byte 4 is the compression byte.
        Assert.Equal(new byte[] { 250, 7, 2 }, new[] { packet[0], packet[1], packet[4] });
        // The zlib data starts after the 4-byte header and the compression byte, so at offset 5.
        using var unpacked = new ZLibStream(new MemoryStream(packet, 5, packet.Length - 5), CompressionMode.Decompress);
        Assert.Equal(login, await new StreamReader(unpacked).ReadToEndAsync());

        // The gateway closed the tunnel: the device reconnects; logging out closes the new tunnel.
        await gateway.WaitAsync(Wait);
        // The same listener accepts the reconnect; this server sends one message and then waits
        // for the client to close.
        var closed = ServeAsync(listener, serverCertificate, async tls =>
        {
            await tls.WriteAsync(Control(7, [0, .. "{\"jsonrpc\":\"2.0\",\"method\":\"reason\",\"params\":{}}"u8]));
            // A read of zero bytes means the device closed the TLS stream, which happens after
            // Logout.
            Assert.Equal(0, await tls.ReadAsync(new byte[1]));
        });
        // Receiving "reason" proves the second tunnel carries control messages like the first.
        Assert.True(messages.TryTake(out received, Wait));
        Assert.Equal("reason", received.Message["method"]!.GetValue<string>());
        device.Logout();
        await closed.WaitAsync(Wait);
    }
}
