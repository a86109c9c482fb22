using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a second-factor prompt with a security key and its PIN.
/// </summary>
public class RespondMfaFido2PinContractLogic(RespondMfaContract contract) : IncomingContractLogic<RespondMfaContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.RespondUserAction<MfaAction>(Contract.Id, action =>
        {
            action.FIDO2 = true;
            action.Otp = Contract.Pin;
        });
    }
}
