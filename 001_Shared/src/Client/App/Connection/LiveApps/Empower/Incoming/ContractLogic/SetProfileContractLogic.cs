/*
 * Hands the contract's profile id to StatusProvider.SwitchProfile and returns null; unlike
 * removal, no policy or existence check is made here.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Switches to the profile with the id.
/// </summary>
public class SetProfileContractLogic(SetProfileContract contract) : IncomingContractLogic<SetProfileContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SwitchProfile(Contract.Profile);
        return null;
    }
}
