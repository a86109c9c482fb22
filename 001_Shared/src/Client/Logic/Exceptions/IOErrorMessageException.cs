namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A failure to reach a peer, with a message for the user.
/// </summary>
public class IOErrorMessageException(string message) : ErrorMessageException(message);
