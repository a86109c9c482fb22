/*
 * Looks up the user action by the contract's id to choose its type. It answers with the contract's
 * Pin as Otp, through RespondUserAction in both cases.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a second-factor prompt with the one-time password the user gave.
/// </summary>
public class RespondMfaContractLogic(RespondMfaContract contract) : IncomingContractLogic<RespondMfaContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        // A RenewalMfaAction is routed to RespondUserAction<RenewalMfaAction>; any other action,
        // or none, goes through the MfaAction path.
        return context.StatusProvider.GetUserActionFromId(Contract.Id) is RenewalMfaAction
                   ? context.RespondUserAction<RenewalMfaAction>(Contract.Id, action => action.Otp = Contract.Pin)
                   : context.RespondUserAction<MfaAction>(Contract.Id, action => action.Otp = Contract.Pin);
    }
}
