/*
 * Handles an empty-contract call by telling the StatusProvider to abort profile selection, and
 * returns null, so the UI gets no result value.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Stops the switch to another profile.
/// </summary>
public class AbortProfileSelectionContractLogic(EmptyContract contract) : IncomingContractLogic<EmptyContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.AbortProfileSelection();
        return null;
    }
}
