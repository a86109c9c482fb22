using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user has read a message of the gateway.
/// </summary>
public class RespondMessageContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.RespondUserAction<DisplayMessageAction>(Contract.Id);
    }
}
