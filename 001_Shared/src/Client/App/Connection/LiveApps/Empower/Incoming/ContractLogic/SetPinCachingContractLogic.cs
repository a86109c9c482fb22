using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sets whether the PIN of a certificate is kept while signed in.
/// </summary>
public class SetPinCachingContractLogic(SetPinCachingContract contract) : IncomingContractLogic<SetPinCachingContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SetPinCaching(Contract.PinCaching);
        return null;
    }
}
