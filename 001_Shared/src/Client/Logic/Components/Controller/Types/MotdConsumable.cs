using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The Controller's message of the day, for the user action life cycle to show.
/// </summary>
public class MotdConsumable : IConsumable
{
    private MotdConsumable(string message)
    {
        Message = message;
    }

    public string Message { get; }

    /// <summary>
    /// The message shown over the whole client window (MessageOfTheDayAction).
    /// </summary>
    public static IConsumable GetFullScreen(string message)
    {
        return new MotdConsumable(message);
    }
}
