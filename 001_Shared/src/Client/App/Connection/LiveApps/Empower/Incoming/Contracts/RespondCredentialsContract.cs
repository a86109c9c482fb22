namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The password the user gives for a prompt.
/// </summary>
public class RespondCredentialsContract
{
    public string Id { get; set; }
    public string Password { get; set; }
}
