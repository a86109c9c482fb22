/*
 * Answers the user action whose id the contract holds, as a NewClientUpdateAction, through
 * RespondUserAction with no fields set on it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the client update the user agreed to.
/// </summary>
public class RespondClientUpdateContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.RespondUserAction<NewClientUpdateAction>(Contract.Id);
    }
}
