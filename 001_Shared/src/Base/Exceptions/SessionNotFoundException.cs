namespace Shared.Base.Exceptions;

/// <summary>
/// A gateway has no session for this client, so it has to log in again.
/// </summary>
public class SessionNotFoundException() : Exception("The gateway has no session for this client.");
