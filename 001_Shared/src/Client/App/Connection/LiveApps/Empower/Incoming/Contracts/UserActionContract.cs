namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The prompt of a remedy group the UI picks, by its id.
/// </summary>
public class UserActionContract
{
    public string Id { get; set; }
}
