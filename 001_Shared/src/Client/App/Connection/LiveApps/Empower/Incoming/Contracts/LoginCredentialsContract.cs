namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A sign-in with user name and password.
/// </summary>
public class LoginCredentialsContract
{
    public string Username { get; set; }
    public string Password { get; set; }
    public bool RememberMe { get; set; }
    public bool UseStoredCredentials { get; set; }
}
