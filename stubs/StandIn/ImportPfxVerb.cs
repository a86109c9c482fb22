// Stand-in (Linux host) for Windows' import of a PKCS#12 file into the user's personal certificate
// store (the certificate import wizard, certutil -user -importPFX): the certificate with its key
// goes into CurrentUser\My of .NET (~/.dotnet/corefx/cryptography/x509stores/my under $HOME), as
// the client's CertificateManager imports one.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace StandIn;

/// <summary>
/// StandIn import-pfx &lt;file&gt; &lt;password&gt;: prints the subject and thumbprint imported.
/// </summary>
internal static class ImportPfxVerb
{
    public static int Run(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: StandIn import-pfx <file> <password>");
            return 1;
        }

        try
        {
            using var certificate = X509CertificateLoader.LoadPkcs12FromFile(args[0], args[1], X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            Console.WriteLine($"imported: {certificate.Subject} {certificate.Thumbprint}");
            return 0;
        }
        catch (Exception e) when (e is IOException or CryptographicException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
