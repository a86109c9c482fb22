using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.Updater;
using Stratus.WindowsClient.Updater.Service;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The update service's pipe as the desktop client calls it (UpdaterClient): installers it must refuse.
/// </summary>
[Collection("SecureStorage")]
public sealed class UpdaterServiceTests
{
    [Fact]
    public void UpdateRefusesANetworkPathAndAFileWhoseSignatureDoesNotVerify()
    {
        // A file that carries a certificate but no Authenticode signature this host can verify.
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=EvsaTix", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        var installer = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "installer.exe");
        File.WriteAllBytes(installer, certificate.Export(X509ContentType.Cert));

        var service = new UpdateService();
        service.StartService();
        try
        {
            using var client = new UpdaterClient();
            client.Start();
            Assert.False(client.TryUpdate(@"\\server\share\installer.exe"));
            Assert.False(client.TryUpdate(installer));
            // The copy that was checked is gone.
            Assert.Empty(Directory.GetFiles(ProgramPaths.TempEvsaTixPath, "* installer.exe"));
        }
        finally
        {
            service.Dispose();
        }
    }
}
