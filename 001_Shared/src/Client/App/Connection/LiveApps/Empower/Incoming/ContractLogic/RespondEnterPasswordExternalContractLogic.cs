using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a password prompt of the gateway by signing in again through the browser.
/// </summary>
public class RespondEnterPasswordExternalContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.RespondUserAction<EnterPasswordExternalAction>(Contract.Id);
    }
}
