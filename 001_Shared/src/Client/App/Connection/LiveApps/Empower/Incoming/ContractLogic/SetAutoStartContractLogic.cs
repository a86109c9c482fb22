using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sets whether the client starts with the user's session.
/// </summary>
public class SetAutoStartContractLogic(SetAutoStartContract contract) : IncomingContractLogic<SetAutoStartContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SetAutoStart(Contract.AutoStart);
        return null;
    }
}
