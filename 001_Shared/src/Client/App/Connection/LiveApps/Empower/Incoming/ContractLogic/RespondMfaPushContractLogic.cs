/*
 * Answers the MfaAction with the contract's id by setting Push, through RespondUserAction; unlike
 * the one-time-password answer, no renewal type is checked.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a second-factor prompt with a push approval.
/// </summary>
public class RespondMfaPushContractLogic(UserActionContract contract) : IncomingContractLogic<UserActionContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.RespondUserAction<MfaAction>(Contract.Id, action => action.Push = true);
    }
}
