using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A sign-in form of a login handler.
/// </summary>
public interface ILoginAction : IAction
{
    event System.Action OnUserInput;
    event System.Action OnCancel;

    bool GoToLogin { get; }

    bool Authenticating { get; set; }

    ErrorMessage ErrorMessage { get; set; }

    ErrorMessage LogoutErrorMessage { get; set; }

    void SubmitWithLinks(bool goToLogin = false);

    /// <summary>
    /// Answers the form from the configuration a service was given, with no user.
    /// </summary>
    void PlapResponse(IConfiguratorManager configurationManager);

    void Cancel();
}
