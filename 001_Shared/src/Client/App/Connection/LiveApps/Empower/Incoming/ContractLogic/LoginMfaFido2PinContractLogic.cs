using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers an on-boarding sign-in with the PIN of the security key.
/// </summary>
public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : IncomingContractLogic<LoginMfaCodeContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.WithPendingLoginAction<OnBoardingOtpAction>(action =>
        {
            action.Fido2Pin = Contract.Pin;
            action.Submit();
        });
    }
}
