namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The app shortcut the user opens, by its id.
/// </summary>
public class AppTriggeredContract
{
    public string Id { get; set; }
}
