/*
 * Handles an empty-contract call by clearing AutoLoginOngoing on every pending authentication
 * action, then telling the StatusProvider to cancel auto-login, and returns null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Stops the sign-in the client started on its own.
/// </summary>
public class CancelAutoLoginContractLogic(EmptyContract contract) : IncomingContractLogic<EmptyContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        // The flags are reset first, so whatever CancelAutoLogin triggers already sees no pending
        // action marked as ongoing.
        foreach (var action in context.StatusProvider.GetPendingConsumerActions().OfType<IAuthenticationsAction>())
        {
            action.AutoLoginOngoing = false;
        }

        context.StatusProvider.CancelAutoLogin();
        return null;
    }
}
