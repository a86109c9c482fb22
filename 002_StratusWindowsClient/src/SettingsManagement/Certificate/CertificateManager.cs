using System.Security.Cryptography.X509Certificates;
using Shared.Cryptography.Interface.Certificate;
using Shared.Debug;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.SettingsManagement.DpApi;

namespace Stratus.WindowsClient.SettingsManagement.Certificate;

/// <summary>
/// Finds the authentication certificates in the personal ("My") certificate store of the user or
/// the computer, and imports new ones into the user's. Certificates stored under a name (CA
/// certificates by hostname, client PKCS#12 by distinguished name) are kept in a DPAPI file of the
/// account, one per manager name.
/// </summary>
public class CertificateManager : ICertificateManager
{
    private const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";
    private const string SubjectAlternativeNameOid = "2.5.29.17";
    // Certificate Template Information (v2 templates) and Certificate Template Name (v1 templates).
    private const string TemplateInformationOid = "1.3.6.1.4.1.311.21.7";
    private const string TemplateNameOid = "1.3.6.1.4.1.311.20.2";

    private readonly DpApiKeychain<CertificatesContract> _certificates;

    public CertificateManager(string name)
    {
        _certificates = new DpApiKeychain<CertificatesContract>(ProgramPaths.GetCertificatesPath(name));
    }

    /// <summary>
    /// The certificates with a private key that may be used for client authentication (an extended
    /// key usage that names it, or none).
    /// </summary>
    public List<X509Certificate2> FindAuthenticationCertificates(bool useLocalComputerCertificateStore)
    {
        using var store = new X509Store(StoreName.My,
            useLocalComputerCertificateStore ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);

        return store.Certificates
            .Where(certificate => certificate.HasPrivateKey && IsForClientAuthentication(certificate))
            .ToList();
    }

    public void StoreCertificate(string name, byte[] der)
    {
        _certificates.Store(name, Convert.ToBase64String(der));
    }

    /// <summary>
    /// With useSystemStore, a stored certificate counts only when the computer's trusted root
    /// store holds it too.
    /// </summary>
    public byte[] GetCertificate(string name, bool useSystemStore)
    {
        var data = Get(name);
        if (data == null || !useSystemStore)
        {
            return data;
        }

        using var certificate = X509CertificateLoader.LoadCertificate(data);
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
        {
            Log.Warn($"The certificate stored for '{name}' is not in the computer's trusted root store.");
            return null;
        }

        return data;
    }

    public void RemoveCertificate(string name)
    {
        _certificates.Remove(name);
    }

    public void StoreP12(string distinguishedName, byte[] p12)
    {
        _certificates.Store(distinguishedName, Convert.ToBase64String(p12));
    }

    public byte[] GetP12(string distinguishedName) => Get(distinguishedName);

    public void Wipe()
    {
        foreach (var name in _certificates.GetIds())
        {
            _certificates.Remove(name);
        }
    }

    /// <summary>
    /// Imports the certificate of the PKCS#12, with its private key, into the user's personal
    /// store and returns its simple name.
    /// </summary>
    public string StoreAuthenticationP12(byte[] p12, string password)
    {
        using var certificate = X509CertificateLoader.LoadPkcs12(p12, password,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);

        var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
        Log.Info($"Authentication certificate '{name}' ({certificate.Thumbprint}) stored.");
        return name;
    }

    /// <summary>
    /// The subject alternative names as the system shows them, or null.
    /// </summary>
    public static string GetSubjectAlternativeName(X509Certificate2 certificate)
    {
        return certificate.Extensions[SubjectAlternativeNameOid]?.Format(false);
    }

    /// <summary>
    /// The extended key usages, by name where the system knows one, or null when there are none.
    /// </summary>
    public static string GetPurpose(X509Certificate2 certificate)
    {
        var usages = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>()
            .SelectMany(extension => extension.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>())
            .Select(oid => string.IsNullOrEmpty(oid.FriendlyName) ? oid.Value : oid.FriendlyName)
            .ToList();
        return usages.Count == 0 ? null : string.Join(", ", usages);
    }

    /// <summary>
    /// The certificate template that a Windows certification authority issued it from, or null.
    /// </summary>
    public static string GetTemplate(X509Certificate2 certificate)
    {
        return (certificate.Extensions[TemplateInformationOid] ?? certificate.Extensions[TemplateNameOid])?.Format(false);
    }

    public static byte[] ExtractDer(X509Certificate2 certificate)
    {
        return certificate.Export(X509ContentType.Cert);
    }

    private static bool IsForClientAuthentication(X509Certificate2 certificate)
    {
        var usages = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().ToList();
        return usages.Count == 0 || usages.Any(extension => extension.EnhancedKeyUsages[ClientAuthenticationOid] != null);
    }

    private byte[] Get(string name)
    {
        var data = _certificates.Get(name);
        return data == null ? null : Convert.FromBase64String(data);
    }
}
