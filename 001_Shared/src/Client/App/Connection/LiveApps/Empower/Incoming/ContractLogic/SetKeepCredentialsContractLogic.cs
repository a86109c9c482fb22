using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sets whether the sign-in is kept for the next start.
/// </summary>
public class SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract) : IncomingContractLogic<SetKeepCredentialsContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SetKeepCredentials(Contract.KeepCredentials);
        return null;
    }
}
