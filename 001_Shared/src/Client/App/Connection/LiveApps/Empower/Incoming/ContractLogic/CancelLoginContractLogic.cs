/*
 * Handles an empty-contract call by cancelling the pending login action through the shared
 * WithPendingLoginAction helper, whose return value goes back to the UI as the call's result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Cancels the sign-in form the session waits on.
/// </summary>
public class CancelLoginContractLogic(EmptyContract contract) : IncomingContractLogic<EmptyContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.WithPendingLoginAction<ILoginAction>(action => action.Cancel());
    }
}
