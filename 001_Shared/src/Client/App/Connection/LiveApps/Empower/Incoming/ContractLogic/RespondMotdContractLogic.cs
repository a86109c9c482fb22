using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user has read the message of the day, or the warning that the password expires.
/// </summary>
public class RespondMotdContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.StatusProvider.GetUserActionFromId(Contract.Id) is PasswordExpirationAction
            ? context.RespondUserAction<PasswordExpirationAction>(Contract.Id)
            : context.RespondUserAction<MessageOfTheDayAction>(Contract.Id);
    }
}
