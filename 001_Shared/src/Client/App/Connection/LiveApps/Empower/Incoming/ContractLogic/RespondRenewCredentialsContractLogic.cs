using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Renews the sign-in of a prompt with the password the user gave.
/// </summary>
public class RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : IncomingContractLogic<RespondCredentialsContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.RespondUserAction<EnterPasswordCredentialsAction>(Contract.Id, action => action.Password = Contract.Password);
    }
}
