/*
 * Passes the contract's thumbprint to the pending certificate login action and submits it. Both
 * steps go through WithPendingLoginAction, whose result is returned to the caller.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in with the user certificate the user picked.
/// </summary>
public class LoginCertificateContractLogic(LoginCertificateContract contract) : IncomingContractLogic<LoginCertificateContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.WithPendingLoginAction<CertificateLoginAction>(action =>
        {
            // The thumbprint is set before SubmitWithLinks, so it is part of what the submit acts
            // on.
            action.SetCertificateThumbprint(Contract.Thumbprint);
            action.SubmitWithLinks();
        });
    }
}
