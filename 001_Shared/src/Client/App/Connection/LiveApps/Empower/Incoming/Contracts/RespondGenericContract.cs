namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The prompt the UI answers, by its id.
/// </summary>
public class RespondGenericContract
{
    public string Id { get; set; }
}
