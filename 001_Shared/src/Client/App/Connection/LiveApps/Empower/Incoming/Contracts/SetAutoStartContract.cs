namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Whether the client starts with the user's session.
/// </summary>
public class SetAutoStartContract
{
    public bool AutoStart { get; set; }
}
