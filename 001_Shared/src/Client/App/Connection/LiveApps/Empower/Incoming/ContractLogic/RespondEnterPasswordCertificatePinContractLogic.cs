using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a password prompt of the gateway with the certificate of the sign-in and its PIN.
/// </summary>
public class RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract) : IncomingContractLogic<RespondCertificatePinContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.RespondUserAction<EnterPasswordCertificatePinAction>(Contract.Id, action => action.Pin = Contract.Pin);
    }
}
