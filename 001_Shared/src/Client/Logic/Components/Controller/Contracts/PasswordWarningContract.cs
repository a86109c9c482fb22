namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The identity provider's warning that the user's password expires soon.
/// </summary>
public class PasswordWarningContract
{
    public string Message { get; set; }
    public DateTime? Expires { get; set; }
}
