/*
 * Holds the details read from a claims token.
 */
namespace Shared.Client.Tokens;

public class ClaimsTokenInfo
{
    public string TokenId { get; set; }
    public string Username { get; set; }
    public string DistinguishedName { get; set; }
    public DateTime ExpirationTime { get; set; }
}
