namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// What one call of the UI does to the client, with the contract the call came with. Execute
/// returns what the UI reads back; an error for the user is thrown as an ErrorMessageException.
/// </summary>
public abstract class IncomingContractLogic<TContract>(TContract contract)
{
    protected TContract Contract { get; } = contract;

    public abstract object Execute(EmpowerIncomingContractLogic context);
}
