namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The Controller no longer accepts the claims token.
/// </summary>
public class InvalidClaimsTokenException(string message) : Exception(message);
