using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// Turns what a VPN device reports of a site's tunnel into the site statuses the client keeps.
/// </summary>
public static class SiteConfigToDeploy
{
    /// <summary>
    /// The status of the site through the given gateway: "disconnected" when Down, else
    /// "connected" (tunnel open) or "up" (the gateway is ready).
    /// </summary>
    public static IEnumerable<KeyValuePair<string, SiteStatus>> ConvertToSiteStatus(string site, string gatewayId,
        string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
    {
        yield return new KeyValuePair<string, SiteStatus>(site, new SiteStatus
        {
            Host = gatewayHost,
            GatewayId = gatewayId,
            Ip = gatewayIp,
            Status = status == VpnSiteStatus.Down ? "disconnected" : status.ToString().ToLowerInvariant(),
            VpnErrorCode = vpnErrorCode
        });
    }
}
