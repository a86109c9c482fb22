namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Something that happened during a session and that the user action life cycle turns into what
/// the user is shown or asked.
/// </summary>
public interface IConsumable
{
}
