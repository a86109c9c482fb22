/*
 * Sets Push on the pending on-boarding action and submits it with Submit. The empty contract
 * carries nothing, so the chosen method is the whole answer.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers an on-boarding sign-in with a push approval.
/// </summary>
public class LoginMfaPushContractLogic(EmptyContract contract) : IncomingContractLogic<EmptyContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.WithPendingLoginAction<OnBoardingOtpAction>(action =>
        {
            action.Push = true;
            action.Submit();
        });
    }
}
