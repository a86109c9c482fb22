using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sets the language of the messages the client shows.
/// </summary>
public class SetLocaleContractLogic(SetLocaleContract contract) : IncomingContractLogic<SetLocaleContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SetLocale(Contract.Locale);
        return null;
    }
}
