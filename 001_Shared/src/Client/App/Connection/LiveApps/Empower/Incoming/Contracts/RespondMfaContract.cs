namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The second factor the user gives for a prompt: a one-time password or a PIN.
/// </summary>
public class RespondMfaContract
{
    public string Id { get; set; }
    public string Pin { get; set; }
}
