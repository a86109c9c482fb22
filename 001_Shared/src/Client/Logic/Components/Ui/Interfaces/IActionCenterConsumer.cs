namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// What answers the actions of the current session: the UI through the status provider, or a
/// service on its own.
/// </summary>
public interface IActionCenterConsumer
{
    event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;

    List<IAction> GetPendingConsumerActions();

    IUserAction GetUserActionFromId(string id);
}
