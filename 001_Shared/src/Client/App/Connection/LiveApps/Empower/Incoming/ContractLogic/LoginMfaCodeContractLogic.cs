/*
 * Puts the contract's Pin into the pending on-boarding action's Otp and submits it with Submit,
 * not with SubmitWithLinks as the credential and certificate handlers do.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers an on-boarding sign-in with the one-time password.
/// </summary>
public class LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : IncomingContractLogic<LoginMfaCodeContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.WithPendingLoginAction<OnBoardingOtpAction>(action =>
        {
            action.Otp = Contract.Pin;
            action.Submit();
        });
    }
}
