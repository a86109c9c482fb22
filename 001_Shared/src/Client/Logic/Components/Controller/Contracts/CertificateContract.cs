namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A certificate, base64 DER (CA) or PEM (signed client certificate).
/// </summary>
public class CertificateContract
{
    public string Certificate { get; set; }
}
