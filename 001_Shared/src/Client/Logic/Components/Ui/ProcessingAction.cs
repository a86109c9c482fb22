using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A form the user fills and submits, or cancels; Processing tells the UI that the input is being
/// worked on.
/// </summary>
public abstract class ProcessingAction : IAction
{
    public event System.Action OnUserInput;
    public event System.Action OnCancel;

    public bool Processing { get; set; }

    public ErrorMessage ErrorMessage { get; set; }

    public ErrorMessage LogoutErrorMessage { get; set; }

    public void Submit()
    {
        OnUserInput?.Invoke();
    }

    public void SubmitWithProcessing()
    {
        Processing = true;
        Submit();
    }

    public void Cancel()
    {
        OnCancel?.Invoke();
    }
}
