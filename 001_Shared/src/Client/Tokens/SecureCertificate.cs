namespace Shared.Client.Tokens;

/// <summary>
/// An authentication certificate of the user or the computer, described for the UI; signing goes
/// through the store that holds it.
/// </summary>
public class SecureCertificate(ISignableSecureCertificate owner)
{
    public string Name { get; set; }
    public string Id { get; set; }
    public string Issuer { get; set; }
    public string SubjectAlternativeName { get; set; }
    public string Purpose { get; set; }
    public string Template { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime ValidTo { get; set; }

    /// <summary>
    /// Forgets the cached smart-card PIN of this certificate.
    /// </summary>
    public void RemoveCertificatePin() => owner.RemoveCertificatePin(Id);
}
