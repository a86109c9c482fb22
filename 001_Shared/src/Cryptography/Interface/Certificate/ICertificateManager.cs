using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography.Interface.Certificate;

/// <summary>
/// Keeps the certificates of the client: the authentication certificates of the user or the
/// computer, and certificates stored under a name (CA certificates by hostname, client PKCS#12 by
/// distinguished name).
/// </summary>
public interface ICertificateManager
{
    List<X509Certificate2> FindAuthenticationCertificates(bool useLocalComputerCertificateStore);

    /// <summary>
    /// Replaces any certificate stored under the name.
    /// </summary>
    void StoreCertificate(string name, byte[] der);

    /// <summary>
    /// The DER of the certificate stored under the name, or null.
    /// </summary>
    byte[] GetCertificate(string name, bool useSystemStore);

    /// <summary>
    /// Removes the certificate or PKCS#12 stored under the name.
    /// </summary>
    void RemoveCertificate(string name);

    void StoreP12(string distinguishedName, byte[] p12);

    /// <summary>
    /// The PKCS#12 stored under the distinguished name, or null.
    /// </summary>
    byte[] GetP12(string distinguishedName);

    /// <summary>
    /// Removes everything stored under a name.
    /// </summary>
    void Wipe();

    /// <summary>
    /// Adds the certificate of a PKCS#12 to the user's authentication certificates and returns its name.
    /// </summary>
    string StoreAuthenticationP12(byte[] p12, string password);
}
