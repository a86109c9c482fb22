using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sets up the profile of a profile link and selects it, once the setup has run; the UI reads back why the link was refused.
/// </summary>
public class SetMimeUrlContractLogic(UrlContract contract) : IncomingContractLogic<UrlContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SetupLogic.CreateNewProfileAsync(Contract.Url, Contract.AutoLogin).GetResult();
        return null;
    }
}
