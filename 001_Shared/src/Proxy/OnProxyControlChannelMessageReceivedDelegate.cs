/*
 * Callback receiving a site id and a JSON message from that site's proxy control channel.
 */
using System.Text.Json.Nodes;

namespace Shared.Proxy;

public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, JsonNode message);
