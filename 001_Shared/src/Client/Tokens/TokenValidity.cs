/*
 * Lists a token's states, from valid to invalid.
 */
namespace Shared.Client.Tokens;

public enum TokenValidity
{
    Valid,
    Expiring,
    Expired,
    Invalid
}
