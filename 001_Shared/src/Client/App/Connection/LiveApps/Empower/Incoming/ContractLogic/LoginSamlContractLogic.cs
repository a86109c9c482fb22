using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in through the browser; the link goes back to the connection that asked.
/// </summary>
public class LoginSamlContractLogic(LoginSamlContract contract) : IncomingContractLogic<LoginSamlContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.WithPendingLoginAction<ExternalLoginAction>(action =>
        {
            action.SwitchUser = Contract.SwitchUser;
            action.LiveAppInstance = Contract.LiveAppInstance;
            action.SubmitWithLinks();
        });
    }
}
