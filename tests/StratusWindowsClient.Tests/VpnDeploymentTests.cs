using System.Text.Json;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Utility.Json;
using Shared.Vpn;

namespace StratusWindowsClient.Tests;

public class VpnDeploymentTests
{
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
        Assert.Equal(("gw1", "gw1.example", 443, "dtls", 2),
            (site.Gateways[0].Id, site.Gateways[0].Hostname, site.Gateways[0].Port, site.Gateways[0].Protocol, site.Gateways[0].Weight));
        Assert.Equal(("2001:db8::1", 8443), (site.Gateways[1].Hostname, site.Gateways[1].Port));
        Assert.Equal(["10.0.0.53"], deployment.DnsServers);
        Assert.Equal("http://pac.example/proxy.pac", deployment.ProxyAutoConfigUrl);
    }

    [Fact]
    public void DeploymentsEqualByValueOnly()
    {
        var deployed = DeployedJson().ToObject<VpnDeployment>();
        deployed.Sites[0].Gateways[0].DeadAt = DateTime.Now;

        Assert.Equal(deployed, DeployedJson().ToObject<VpnDeployment>());
        Assert.NotEqual(deployed, DeployedJson(weight: 3).ToObject<VpnDeployment>());
    }
}
