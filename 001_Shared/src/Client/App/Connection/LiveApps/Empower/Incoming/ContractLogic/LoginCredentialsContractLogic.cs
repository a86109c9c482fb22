/*
 * Copies the user name, password, remember-me choice and stored-credentials choice from the
 * contract onto the pending credentials login action, then submits it through
 * WithPendingLoginAction.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in with the user name and password the user gave.
/// </summary>
public class LoginCredentialsContractLogic(LoginCredentialsContract contract) : IncomingContractLogic<LoginCredentialsContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.WithPendingLoginAction<CredentialsLoginAction>(action =>
        {
            // All four fields are set before SubmitWithLinks, so the submit sees the whole answer
            // at once.
            action.Username = Contract.Username;
            action.Password = Contract.Password;
            action.RememberMe = Contract.RememberMe;
            action.UseStoredCredentials = Contract.UseStoredCredentials;
            action.SubmitWithLinks();
        });
    }
}
