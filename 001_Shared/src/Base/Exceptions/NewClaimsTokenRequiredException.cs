namespace Shared.Base.Exceptions;

/// <summary>
/// A gateway reports the claims token with <see cref="TokenId"/> as expired or revoked.
/// </summary>
public class NewClaimsTokenRequiredException(string message, Exception innerException, string tokenId) : Exception(message, innerException)
{
    public string TokenId { get; } = tokenId;
}
