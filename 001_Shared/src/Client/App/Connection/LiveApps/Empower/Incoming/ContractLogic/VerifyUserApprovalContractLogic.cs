using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user approves the profiles set up for them.
/// </summary>
public class VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : IncomingContractLogic<VerifyUserApprovalContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SetupLogic.AcceptUserApprovalAsync();
        return null;
    }
}
