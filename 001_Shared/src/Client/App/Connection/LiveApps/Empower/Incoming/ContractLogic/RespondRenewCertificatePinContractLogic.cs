using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Renews the sign-in of a prompt with the certificate of the sign-in and its PIN.
/// </summary>
public class RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : IncomingContractLogic<RespondCertificatePinContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.RespondUserAction<EnterPasswordCertificatePinAction>(Contract.Id, action => action.Pin = Contract.Pin);
    }
}
