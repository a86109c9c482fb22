using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The state of the tunnel to one site, as the VPN driver reports it.
/// </summary>
public class SiteStatus
{
    [JsonPropertyName("host")]
    public string Host { get; set; }

    [JsonPropertyName("ip")]
    public string Ip { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "disconnected";

    [JsonPropertyName("error")]
    public VpnErrorCode VpnErrorCode { get; set; }

    /// <summary>
    /// The deployed gateway, when the VPN device names it (the proxy does; the driver gives its host).
    /// </summary>
    [JsonIgnore]
    public string GatewayId { get; set; }
}
