/*
 * Describes a certificate store that lists authentication certificates, signs data with their
 * private keys (with or without a PIN), returns their DER bytes, and stores or removes PINs by
 * thumbprint.
 */
using System.Security;

namespace Shared.Client.Tokens;

/// <summary>
/// The store that holds authentication certificates and signs with their private keys.
/// </summary>
public interface ISignableSecureCertificate
{
    List<SecureCertificate> FetchAuthenticationCertificates();

    SmartCardProperties GetSmartCardProperties(SecureCertificate certificate);

    /// <summary>
    /// requiresPin reports that a PIN is needed, and the PIN variant then does the signing.
    /// </summary>
    byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] dataToSign, out bool requiresPin);

    byte[] SignSecureCertificateDataUsingPin(SecureCertificate certificate, byte[] dataToSign, SecureString pin);

    byte[] FetchSecureCertificateDer(SecureCertificate certificate);

    SecureString FetchCertificatePin(string thumbprint);

    void StoreCertificatePin(string thumbprint, SecureString pin);

    void RemoveCertificatePin(string thumbprint);
}
