namespace Shared.Client.Resources;

/// <summary>
/// The messages of a sign-in; each kind of identity provider may word them its own way.
/// </summary>
public class AuthenticationDisplayMessages
{
    public virtual string AuthenticationFailed => DisplayMessages.LoginFailed;
}
