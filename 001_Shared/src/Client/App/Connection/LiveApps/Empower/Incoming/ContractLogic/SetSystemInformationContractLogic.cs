using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Takes what a web client tells about the system it runs on; it tells no version.
/// </summary>
public class SetSystemInformationContractLogic(SetSystemInformationContract contract) : IncomingContractLogic<SetSystemInformationContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SetSystemInformation(Contract.Locale, Contract.Os, null, Contract.DeviceId, Contract.Browser, Contract.Host);
        return null;
    }
}
