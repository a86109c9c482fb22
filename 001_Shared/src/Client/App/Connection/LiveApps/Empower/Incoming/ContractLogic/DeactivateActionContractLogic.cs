using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user no longer picks a prompt of a remedy group.
/// </summary>
public class DeactivateActionContractLogic(UserActionContract contract) : IncomingContractLogic<UserActionContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.SetUserActionActive(Contract.Id, false);
    }
}
