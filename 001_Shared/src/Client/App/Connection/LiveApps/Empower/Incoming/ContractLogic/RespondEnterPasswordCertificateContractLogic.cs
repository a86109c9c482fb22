using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a password prompt of the gateway with the certificate of the sign-in.
/// </summary>
public class RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        return context.RespondUserAction<EnterPasswordCertificateAction>(Contract.Id);
    }
}
