namespace Shared.Base.Exceptions;

/// <summary>
/// A gateway did not accept the claims token with <see cref="TokenId"/>.
/// </summary>
public class ClaimsTokenInvalidException(string message, Exception innerException, string tokenId) : Exception(message, innerException)
{
    public string TokenId { get; } = tokenId;
}
