namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What owns a state machine: it builds what a state needs when the state is entered and tears
/// it down when the state is left.
/// </summary>
public interface IStateLogic
{
    void PrepareState(IInternalState internalState);

    void DiscardState(IInternalState internalState);

    void HandleConnectionStatusChanged();
}
