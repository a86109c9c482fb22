namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The PIN of the certificate the user signs with for a prompt.
/// </summary>
public class RespondCertificatePinContract
{
    public string Id { get; set; }
    public string Pin { get; set; }
}
