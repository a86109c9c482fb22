namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The app shortcut the user no longer opens, by its id, or null.
/// </summary>
public class AppCancelledContract
{
    public string Id { get; set; }
}
