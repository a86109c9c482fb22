/*
 * Exercises VpnDeployment and the proxy VPN device. It covers reading the site configuration JSON,
 * value equality, deploying against local TLS gateways, and control packets fed straight to a
 * VpnProxySite. The gateway tests borrow the CA, certificates, TLS server and control framing from
 * NativeShimTests, and listen on a loopback port chosen by the system. Every test stops its device
 * in finally. Waits are capped at fifteen seconds so a hang fails instead of blocking.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Spa;
using Shared.Proxy;
using Shared.Utility.Json;
using Shared.Vpn;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The deployment and the proxy device that deploys it. The device is the process's one, as in the
/// native shim tests, so they do not run side by side.
/// </summary>
[Collection("SecureStorage")]
public class VpnDeploymentTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private static ProxyVpnDevice NewDevice()
    {
        // Random ports from 20000 to 31999 lower the chance of clashing with a device left by
        // another run. The PAC port sits 10 above the base.
        var portBase = (ushort)Random.Shared.Next(20000, 32000);
        return new ProxyVpnDevice(listenPort: portBase, listenPacScriptPort: (ushort)(portBase + 10));
    }

    /// <summary>
    /// The gateway address uses the listener's actual port, and $$ keeps single braces as literal
    /// JSON.
    /// </summary>
    private static string OneSite(TcpListener gateway) =>
        $$"""{"sites":[{"name":"site1","ip4":"10.1.0.2","gateways":[{"id":"gw1","address":"127.0.0.1:{{((IPEndPoint)gateway.LocalEndpoint).Port}}","protocol":"tls","weight":1}]}]}""";

    /// <summary>
    /// Builds one site with an IPv4 gateway and a bracketed IPv6 one, plus routes, excluded routes
    /// and SPA settings. The weight argument sets the first gateway's weight so two deployments can
    /// be made to differ.
    /// </summary>
    private static string DeployedJson(int weight = 2) => JsonSerializer.Serialize(new SiteConfig
    {
        Sites =
        [
            new Site("Office", "off", "10.8.0.2", null,
                [new Gateway("gw1", "gw1.example:443", "dtls", weight), new Gateway("gw2", "[2001:db8::1]:8443", "tls", 1)],
                true, ["10.0.0.0/8"], ["10.9.0.0/16"], new SpaConfigWithMode { Mode = "UDP-TCP", Name = "k", Key = "s" })
        ],
        DnsServers = ["10.0.0.53"],
        SearchDomains = ["dns.server.10.0.0.53.corp.example"],
        ProxyAutoConfigUrl = "http://pac.example/proxy.pac"
    });

    [Fact]
    public void SiteConfigJsonIsReadAsDeployment()
    {
        var deployment = DeployedJson().ToObject<VpnDeployment>();

        var site = Assert.Single(deployment.Sites);
        Assert.Equal(("Office", "10.8.0.2", true), (site.Name, site.Ip4, site.EntitlementBasedRouting));
        Assert.Equal(["10.0.0.0/8"], site.Routes);
        Assert.Equal(["10.9.0.0/16"], site.ExcludedRoutes);
        Assert.Equal("UDP-TCP", site.SpaConfigWithMode.Mode);
        // Host and port are split from gw1.example:443.
        Assert.Equal(("gw1", "gw1.example", 443, "dtls", 2),
            (site.Gateways[0].Id, site.Gateways[0].Hostname, site.Gateways[0].Port, site.Gateways[0].Protocol, site.Gateways[0].Weight));
        // For IPv6 the brackets are dropped from the host, and 8443 becomes the port.
        Assert.Equal(("2001:db8::1", 8443), (site.Gateways[1].Hostname, site.Gateways[1].Port));
        Assert.Equal(["10.0.0.53"], deployment.DnsServers);
        Assert.Equal("http://pac.example/proxy.pac", deployment.ProxyAutoConfigUrl);
    }

    [Fact]
    public void DeploymentsEqualByValueOnly()
    {
        var deployed = DeployedJson().ToObject<VpnDeployment>();
        // DeadAt does not count toward equality, but a different weight does.
        deployed.Sites[0].Gateways[0].DeadAt = DateTime.Now;

        Assert.Equal(deployed, DeployedJson().ToObject<VpnDeployment>());
        Assert.NotEqual(deployed, DeployedJson(weight: 3).ToObject<VpnDeployment>());
    }

    [Fact]
    public async Task DeploymentWithoutSitesReturns()
    {
        var device = NewDevice();
        try
        {
            // An empty site list must still let Deploy return within the wait.
            await Task.Run(() => device.Deploy("""{"sites":[]}""", "", "")).WaitAsync(Wait);
        }
        finally
        {
            device.Stop();
        }
    }

    [Fact]
    public async Task RenewedCaOfTheSameSitesIsDeployed()
    {
        var ca = NativeShimTests.MakeCa();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var gateway = NativeShimTests.ServeAsync(listener, NativeShimTests.ServerCertificate(ca), async tls =>
        {
            // Once TLS is up, the gateway sends one control message and then waits on a read that
            // ends when the client closes.
            await tls.WriteAsync(NativeShimTests.Control(7, [0, .. "{\"jsonrpc\":\"2.0\",\"method\":\"m\",\"params\":{}}"u8]));
            await tls.ReadAsync(new byte[1]);
        });
        var device = NewDevice();
        var received = new TaskCompletionSource<string>();
        device.OnControlChannelMessageReceived += (site, _) => received.TrySetResult(site);
        try
        {
            // A CA that cannot be read refuses the site for good; the renewed one connects it.
            await Task.Run(() => device.Deploy(OneSite(listener), "", "not a certificate")).WaitAsync(Wait);
            // This time the CA is passed as base64 of its raw certificate bytes.
            await Task.Run(() => device.Deploy(OneSite(listener), "", Convert.ToBase64String(ca.RawData))).WaitAsync(Wait);

            // The control message arriving under site1 shows the tunnel is up.
            Assert.Equal("site1", await received.Task.WaitAsync(Wait));
            device.Logout();
            // Logout closes the tunnel, which ends the gateway's read.
            await gateway.WaitAsync(Wait);
        }
        finally
        {
            device.Stop();
        }
    }

    [Fact]
    public async Task SiteConnectedAfterLogoutIsClosed()
    {
        var ca = NativeShimTests.MakeCa();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var accepted = new TaskCompletionSource();
        var loggedOut = new TaskCompletionSource();
        var gateway = Task.Run(async () =>
        {
            // The gateway holds the TCP connection without a TLS handshake until logout, so Deploy
            // is still opening the tunnel when Logout runs.
            using var client = await listener.AcceptTcpClientAsync();
            accepted.SetResult();
            await loggedOut.Task;
            await using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = NativeShimTests.ServerCertificate(ca) });
            // ReadAsync returns 0 when the client ends the stream.
            return await tls.ReadAsync(new byte[1]);
        });
        var device = NewDevice();
        try
        {
            var deploy = Task.Run(() => device.Deploy(OneSite(listener), "", Convert.ToBase64String(ca.RawData)));
            await accepted.Task.WaitAsync(Wait);
            device.Logout();
            loggedOut.SetResult();

            // The tunnel that was being opened at the logout is closed instead of registered.
            Assert.Equal(0, await gateway.WaitAsync(Wait));
            // Deploy must still return afterwards.
            await deploy.WaitAsync(Wait);
        }
        finally
        {
            device.Stop();
        }
    }

    [Fact]
    public void ControlMessageForAnUnregisteredSiteIsItsError()
    {
        var device = NewDevice();
        try
        {
            string failed = null;
            device.OnControlChannelErrorReceived += site => failed = site;
            // site1 was never deployed, so the send raises the error event at once with that
            // site's id.
            device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "site1", Message = JsonDocument.Parse("{}") });

            Assert.Equal("site1", failed);
        }
        finally
        {
            device.Stop();
        }
    }

    [Fact]
    public void FragmentedControlMessageIsReassembled()
    {
        var device = NewDevice();
        try
        {
            JsonNode received = null;
            device.OnControlChannelMessageReceived += (_, message) => received = message;
            var site = new VpnProxySite(new VpnSite { Name = "site1" }, device);
            // The body is 70051 bytes: 48 before the run of a characters and 3 after it.
            var data = Encoding.UTF8.GetBytes($$$"""{"jsonrpc":"2.0","method":"m","params":{"text":"{{{new string('a', 70000)}}}"}}""");
            // As the site sends them: at most 65529 bytes each, after the subtype, compression and
            // the count of the bytes still to come.
            for (var pos = 0; pos < data.Length; pos += 65529)
            {
                var part = data[pos..Math.Min(pos + 65529, data.Length)];
                var rest = data.Length - pos - part.Length;
                // First part: 65529 bytes, a length field of 65529 + 6 = 65535 written as 255,
                // 255, and 4522 still to come. Second part: 4522 bytes, length 4528, rest 0.
                // Multi-byte values are written high byte first.
                byte[] packet = [250, 8, (byte)((part.Length + 6) >> 8), (byte)(part.Length + 6), 7, 0,
                    (byte)(rest >> 24), (byte)(rest >> 16), (byte)(rest >> 8), (byte)rest, .. part];
                // Each fragment goes in separately, and only the last one completes the message.
                site.HandleControlPacket(packet, packet.Length, true);
            }

            // The message is delivered only once whole, with all 70000 characters.
            Assert.Equal(70000, received?["params"]!["text"]!.GetValue<string>().Length);
        }
        finally
        {
            device.Stop();
        }
    }

    [Fact]
    public void PushedGlobalIpv6RouteIsKeptButNotTeredo()
    {
        var device = NewDevice();
        try
        {
            var site = new VpnProxySite(new VpnSite { Name = "site1", Ip6 = "fd00::2", EntitlementBasedRouting = true }, device);
            // Two /32 prefixes: 2001:db8:: and 2001:0:5ef5::, which lies inside 2001::/32, the
            // Teredo range.
            byte[] body = [0, 6, 32, .. IPAddress.Parse("2001:db8::").GetAddressBytes(), 6, 32, .. IPAddress.Parse("2001:0:5ef5::").GetAddressBytes()];
            // The length byte is 37 (one plus two 18-byte entries), and the length passed is the
            // whole packet, 41.
            site.HandleControlPacket([250, 5, 0, (byte)body.Length, .. body], body.Length + 4, true);

            // Only the global prefix is kept in DynamicRoutes.
            Assert.Equal(["2001:db8::/32"], site.DynamicRoutes);
        }
        finally
        {
            device.Stop();
        }
    }
}
