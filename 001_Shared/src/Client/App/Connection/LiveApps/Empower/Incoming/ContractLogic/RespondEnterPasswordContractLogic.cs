using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a password prompt of the gateway with the password the user gave.
/// </summary>
public class RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : IncomingContractLogic<RespondCredentialsContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.RespondUserAction<EnterPasswordCredentialsAction>(Contract.Id, action => action.Password = Contract.Password);
    }
}
