namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A call that carries nothing.
/// </summary>
public class EmptyContract
{
}
