using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The Controller's warning that the user's password expires soon, for the user action life cycle
/// to show.
/// </summary>
public class PasswordWarningConsumable(string message, DateTime? expires) : IConsumable
{
    public string Message { get; } = message;

    public DateTime? Expires { get; } = expires;
}
