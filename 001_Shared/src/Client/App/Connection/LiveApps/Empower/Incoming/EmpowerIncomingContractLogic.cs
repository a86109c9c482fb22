using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Carries out the calls of a UI connection against the client: each contract logic reaches the
/// status provider, the sign-in form or the prompt it is for. The UI reads back the error message
/// a call reached, or null.
/// </summary>
public class EmpowerIncomingContractLogic(StatusProvider statusProvider, IShortcutHandler shortcutHandler)
{
    public StatusProvider StatusProvider { get; } = statusProvider;

    public IShortcutHandler ShortcutHandler { get; } = shortcutHandler;

    public object ContractResponse<TContract>(IncomingContractLogic<TContract> logic)
    {
        try
        {
            return logic.Execute(this);
        }
        catch (ErrorMessageException e)
        {
            Log.Info($"{logic.GetType().Name}: {e.Message}");
            return e.ErrorMessage.Message;
        }
    }

    /// <summary>
    /// A plain logout forgets the stored sign-in; quitting keeps it for the next start and then
    /// shuts the client down.
    /// </summary>
    public void Logout(bool quit = false)
    {
        StatusProvider.Logout(!quit);
        if (quit)
        {
            StatusProvider.Shutdown();
        }
    }

    public void Suspend() => StatusProvider.Suspend();

    public void Resume() => StatusProvider.Resume();

    /// <summary>
    /// Hands the sign-in form of the given kind that the session waits on to use; nothing happens
    /// when it waits on none.
    /// </summary>
    public object WithPendingLoginAction<TAction>(Action<TAction> use) where TAction : class, ILoginAction
    {
        var action = StatusProvider.GetPendingConsumerActions().OfType<TAction>().FirstOrDefault();
        if (action == null)
        {
            Log.Warn($"No {typeof(TAction).Name} is pending.");
            return null;
        }

        use(action);
        return null;
    }

    /// <summary>
    /// Answers the prompt with the id when it is of the given kind: answer fills in what the user
    /// gave, and the session carries the answer out.
    /// </summary>
    public object RespondUserAction<TAction>(string id, Action<TAction> answer = null) where TAction : UserAction
    {
        if (StatusProvider.GetUserActionFromId(id) is not TAction action)
        {
            Log.Warn($"No {typeof(TAction).Name} '{id}' is pending.");
            return null;
        }

        answer?.Invoke(action);
        action.Respond();
        return null;
    }

    /// <summary>
    /// Marks the prompt with the id as the one the user picked in its remedy group, the others of
    /// the group as not picked; or marks it as not picked, with wholeGroup the whole group, which
    /// takes the user back to the group's choice.
    /// </summary>
    public object SetUserActionActive(string id, bool active, bool wholeGroup = false)
    {
        if (StatusProvider.GetUserActionFromId(id) is not UserAction action)
        {
            Log.Warn($"No user action '{id}' is pending.");
            return null;
        }

        if (action.GroupId != null && (active || wholeGroup))
        {
            foreach (var member in StatusProvider.GetPendingConsumerActions().OfType<UserAction>().Where(member => member.GroupId == action.GroupId))
            {
                member.Active = false;
            }
        }

        action.Active = active;
        StatusProvider.SendCurrentState();
        return null;
    }
}
