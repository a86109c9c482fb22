using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user no longer opens an app shortcut; nothing was started for it.
/// </summary>
public class AppCancelledContractLogic(AppCancelledContract contract) : IncomingContractLogic<AppCancelledContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        Log.Debug($"App shortcut '{Contract.Id}' cancelled.");
        return null;
    }
}
