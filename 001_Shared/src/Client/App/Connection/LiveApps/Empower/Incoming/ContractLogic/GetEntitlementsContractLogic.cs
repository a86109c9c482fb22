using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The entitlements of the signed-in user, by site.
/// </summary>
public class GetEntitlementsContractLogic(EmptyContract contract) : IncomingContractLogic<EmptyContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.StatusProvider.SessionDetailsHandler.GetEntitlementsContracts();
    }
}
