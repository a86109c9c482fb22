namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The second factor of an on-boarding sign-in: a one-time password or a security key's PIN.
/// </summary>
public class LoginMfaCodeContract
{
    public string Pin { get; set; }
}
