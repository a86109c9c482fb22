namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A sign-in with a user certificate: the certificate picked, its PIN, or a cancelled PIN or a new list.
/// </summary>
public class LoginCertificateContract
{
    public string Thumbprint { get; set; }
    public string Pin { get; set; }
    public bool CancelPin { get; set; }
    public bool Refresh { get; set; }
}
