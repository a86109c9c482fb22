// Stand-in (host without CNG) for what GetRSAPrivateKey gives on Windows for a certificate of a
// personal store: its persisted key is a CNG key, here the host's key in the stand-in RSACng. The
// class sits in the namespace of SecureStorage, its one caller, since the extension methods of the
// caller's own namespace come before those of its usings; one of the framework's full name
// (System.Security.Cryptography.X509Certificates.RSACertificateExtensions) would be ambiguous (CS0121).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Stratus.WindowsClient.SettingsManagement;

internal static class RSACertificateExtensions
{
    public static RSA GetRSAPrivateKey(this X509Certificate2 certificate)
    {
        var key = System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPrivateKey(certificate);
        return key == null ? null : new RSACng(key, certificate.Thumbprint);
    }
}
