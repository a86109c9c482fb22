namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// A prompt the UI shows during a session, found again by its id when the user answers.
/// </summary>
public interface IUserAction : IAction
{
    string Id { get; }

    string Type { get; }
}
