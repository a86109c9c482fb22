/*
 * Applies the UI's PIN answer to the pending certificate login action. Either the action is marked
 * as having its PIN cancelled, or the PIN and the caching choice are set; the action is submitted
 * in both cases, through WithPendingLoginAction.
 */
using System.Net;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in with the PIN of the picked certificate, or cancels the PIN.
/// </summary>
public class LoginCertificatePinContractLogic(LoginCertificateContract contract) : IncomingContractLogic<LoginCertificateContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.WithPendingLoginAction<CertificateLoginAction>(action =>
        {
            if (Contract.CancelPin)
            {
                action.SetCancelPin();
            }
            else
            {
                // The plain-text PIN from the contract is wrapped as a SecureString through
                // NetworkCredential. Whether the PIN is cached follows the app setting, not the
                // contract.
                action.Pin = new NetworkCredential(string.Empty, Contract.Pin).SecurePassword;
                action.UsePinCaching = context.StatusProvider.AppSettings.PinCaching;
            }

            action.SubmitWithLinks();
        });
    }
}
