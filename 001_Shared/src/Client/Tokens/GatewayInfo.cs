/*
 * Describes one gateway of a site.
 */
namespace Shared.Client.Tokens;

public class GatewayInfo
{
    public string Name { get; set; }
    public string Host { get; set; }
    public VpnProtocol VpnProtocol { get; set; }
    public int Weight { get; set; }
}
