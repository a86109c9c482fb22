namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Something the UI shows and the user answers: a sign-in form or a prompt.
/// </summary>
public interface IAction
{
}
