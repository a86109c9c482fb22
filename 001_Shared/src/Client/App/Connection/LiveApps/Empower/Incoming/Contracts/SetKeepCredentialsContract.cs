namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Whether the sign-in is kept for the next start.
/// </summary>
public class SetKeepCredentialsContract
{
    public bool KeepCredentials { get; set; }
}
