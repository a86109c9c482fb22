/*
 * Names a site and a gateway under the JSON keys site-id and gw-id, with the id key set to the
 * same constant for every instance.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public class DisconnectedGateway
    {
        [JsonPropertyName("id")]
        public readonly string ConfigId;

        [JsonPropertyName("site-id")]
        public readonly string SiteId;

        [JsonPropertyName("gw-id")]
        public readonly string GatewayId;

        public DisconnectedGateway(string siteId, string gatewayId)
        {
            ConfigId = "staticid";
            SiteId = siteId;
            GatewayId = gatewayId;
        }
    }
}
