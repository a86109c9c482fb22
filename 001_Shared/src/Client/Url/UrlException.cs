namespace Shared.Client.Url;

/// <summary>
/// A profile link that cannot be used; UserFriendlyError is the message for the user.
/// </summary>
public class UrlException(string message, string userFriendlyError) : Exception(message)
{
    public string UserFriendlyError { get; } = userFriendlyError;
}
