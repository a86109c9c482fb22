namespace Shared.Base.Exceptions;

/// <summary>
/// A gateway reports the entitlement token with <see cref="TokenId"/> as invalid, expired or revoked.
/// </summary>
public class NewEntitlementTokenRequiredException(string message, Exception innerException, string tokenId) : Exception(message, innerException)
{
    public string TokenId { get; } = tokenId;
}
