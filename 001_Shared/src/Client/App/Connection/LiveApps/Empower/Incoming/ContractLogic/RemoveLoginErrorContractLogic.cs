/*
 * Clears both error fields on every pending login action, then asks the StatusProvider to send the
 * current state. The UI therefore receives the cleared messages at once, and the contract's fields
 * are never read.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Clears the errors the sign-in forms show.
/// </summary>
public class RemoveLoginErrorContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        foreach (var action in context.StatusProvider.GetPendingConsumerActions().OfType<ILoginAction>())
        {
            action.ErrorMessage = null;
            action.LogoutErrorMessage = null;
        }

        context.StatusProvider.SendCurrentState();
        return null;
    }
}
