/*
 * Asks the pending certificate login action to read the certificates again by setting Refresh and
 * submitting. The contract's fields are never read, and the helper's result goes back to the UI.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Reads the user certificates again.
/// </summary>
public class LoginCertificateRefreshLogic(LoginCertificateContract contract) : IncomingContractLogic<LoginCertificateContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.WithPendingLoginAction<CertificateLoginAction>(action =>
        {
            action.Refresh = true;
            action.SubmitWithLinks();
        });
    }
}
