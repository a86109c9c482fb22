/*
 * Copies the contract's Reason onto the ReasonAction with the contract's id and answers it through
 * RespondUserAction, whose result goes back to the UI.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Gives the gateway the reason the user gave.
/// </summary>
public class RespondReasonContractLogic(RespondReasonContract contract) : IncomingContractLogic<RespondReasonContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.RespondUserAction<ReasonAction>(Contract.Id, action => action.Reason = Contract.Reason);
    }
}
