using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// The actions a session waits on the user for: sign-in forms and prompts, and the links it asks
/// the UI to open.
/// </summary>
public interface IActionCenter
{
    event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
    event WeblinkActivatedDelegate OnSendWeblink;
    event SamlLinkDelegate OnSendSamlLink;
    event SendCurrentStateDelegate OnSendCurrentState;
    event Action<string, string, bool> OnAppShortcutLaunched;

    AppShortcutStore AppShortcutStore { get; }

    List<IAction> GetPendingConsumerActions();

    IUserAction GetUserActionFromId(string id);

    /// <summary>
    /// Tells whether the app shortcut the user opened could be opened.
    /// </summary>
    void AppShortcutLaunched(string uri, string source, bool succeeded);

    void RequestNewInput(ILoginAction action);

    void RemoveRequest(ILoginAction action, bool notify);

    void CleanUp();
}
