using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// What a session waits on the user for: its sign-in forms and its prompts, shown by the UI in the
/// order they came. Changes are told through OnPendingConsumerActionsUpdated.
/// </summary>
public class ActionCenter : IActionCenter
{
    private readonly object _lock = new();
    private readonly List<ILoginAction> _loginActions = new();
    private readonly List<IUserAction> _userActions = new();

    public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
    public event WeblinkActivatedDelegate OnSendWeblink;
    public event SamlLinkDelegate OnSendSamlLink;
    public event SendCurrentStateDelegate OnSendCurrentState;
    public event Action<string, string, bool> OnAppShortcutLaunched;

    public AppShortcutStore AppShortcutStore { get; } = new();

    public ActionCenter()
    {
        // New apps go to the UI with the state, as new session details do.
        AppShortcutStore.OnReplaced += () => OnSendCurrentState?.Invoke();
    }

    public List<IAction> GetPendingConsumerActions()
    {
        lock (_lock)
        {
            return _loginActions.Cast<IAction>().Concat(_userActions).ToList();
        }
    }

    public IUserAction GetUserActionFromId(string id)
    {
        lock (_lock)
        {
            return _userActions.Find(action => action.Id == id);
        }
    }

    public void AppShortcutLaunched(string uri, string source, bool succeeded) => OnAppShortcutLaunched?.Invoke(uri, source, succeeded);

    public void RequestNewInput(ILoginAction action)
    {
        lock (_lock)
        {
            if (!_loginActions.Contains(action))
            {
                _loginActions.Add(action);
            }
        }

        OnPendingConsumerActionsUpdated?.Invoke();
    }

    public void RemoveRequest(ILoginAction action, bool notify)
    {
        bool removed;
        lock (_lock)
        {
            removed = _loginActions.Remove(action);
        }

        if (removed && notify)
        {
            OnPendingConsumerActionsUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Shows a prompt; one with the same id is replaced.
    /// </summary>
    public void AddUserAction(IUserAction action)
    {
        lock (_lock)
        {
            _userActions.RemoveAll(existing => existing.Id == action.Id);
            _userActions.Add(action);
        }

        Log.Debug($"User action '{action.Type}' [{action.Id}] added.");
        OnPendingConsumerActionsUpdated?.Invoke();
    }

    /// <summary>
    /// Removes the prompts the predicate picks.
    /// </summary>
    public void RemoveUserActions(Predicate<IUserAction> match)
    {
        int removed;
        lock (_lock)
        {
            removed = _userActions.RemoveAll(match);
        }

        if (removed > 0)
        {
            OnPendingConsumerActionsUpdated?.Invoke();
        }
    }

    public void CleanUp()
    {
        lock (_lock)
        {
            _loginActions.Clear();
            _userActions.Clear();
        }

        OnPendingConsumerActionsUpdated?.Invoke();
    }
}
