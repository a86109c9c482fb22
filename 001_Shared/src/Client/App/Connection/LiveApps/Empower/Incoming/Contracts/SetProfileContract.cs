namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The profile the UI picks, by its id.
/// </summary>
public class SetProfileContract
{
    public string Profile { get; set; }
}
