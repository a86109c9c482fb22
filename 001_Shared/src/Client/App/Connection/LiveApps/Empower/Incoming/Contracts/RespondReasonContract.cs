namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The reason the user gives for access.
/// </summary>
public class RespondReasonContract
{
    public string Id { get; set; }
    public string Reason { get; set; }
}
