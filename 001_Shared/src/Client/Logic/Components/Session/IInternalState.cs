namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// A state of a session's state machine.
/// </summary>
public interface IInternalState
{
}
