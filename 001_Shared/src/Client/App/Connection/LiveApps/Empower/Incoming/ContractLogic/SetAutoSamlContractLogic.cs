using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sets whether the browser sign-in starts on its own.
/// </summary>
public class SetAutoSamlContractLogic(SetAutoSamlContract contract) : IncomingContractLogic<SetAutoSamlContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SetAutoSaml(Contract.AutoSaml);
        return null;
    }
}
