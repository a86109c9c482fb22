/*
 * Holds the details read from an entitlement token.
 */
namespace Shared.Client.Tokens;

public class EntitlementTokenInfo
{
    public string TokenId { get; set; }
    public string AllocatedIpv4 { get; set; }
    public string AllocatedIpv6 { get; set; }
    public DateTime ExpirationTime { get; set; }
}
