/*
 * Answers the user action with the contract's id, as a ProfileConfigurationUpdateAction, through
 * RespondUserAction with no fields set.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Applies the profiles the administrator changed.
/// </summary>
public class RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.RespondUserAction<ProfileConfigurationUpdateAction>(Contract.Id);
    }
}
