using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography;

public static class CertificateExtensions
{
    /// <summary>
    /// The SHA-256 fingerprint, lower-case hex, of a base64 DER certificate.
    /// </summary>
    public static string GetSha256ThumbprintLower(this string base64Certificate)
    {
        return Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(base64Certificate))).ToLowerInvariant();
    }

    /// <summary>
    /// The SHA-256 fingerprint, upper-case hex, of a certificate.
    /// </summary>
    public static string GetSha256Thumbprint(this X509Certificate2 certificate)
    {
        return certificate.GetCertHashString(HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// The certificate a file is signed with (Authenticode), or null when it is not signed.
    /// </summary>
    public static X509Certificate2 GetAppCertificate(this string path)
    {
        try
        {
            return new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// The subject's simple name (its common name).
    /// </summary>
    public static string GetSimpleName(this X509Certificate2 certificate)
    {
        return certificate.GetNameInfo(X509NameType.SimpleName, false);
    }
}
