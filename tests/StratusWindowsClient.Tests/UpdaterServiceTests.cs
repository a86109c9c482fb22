using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.Updater;
using Stratus.WindowsClient.Updater.Service;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The update service's pipe as the desktop client calls it (UpdaterClient): installers it must refuse;
/// the installation that follows a passed check, with the progress window and installer stand-ins.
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

    [Fact]
    public void AFailedInstallerRunsAgainWhenTheUiAnswersRetryAndASuccessEndsTheUi()
    {
        var tools = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)[0];
        var folder = Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!;
        var codes = Path.Combine(folder, "installer-codes");
        var heard = Path.Combine(folder, "updater-ui.out");
        File.WriteAllText(codes, "1\n0\n");
        File.Delete(heard);
        StandInSetup.SetEnvironment("STANDIN_INSTALLER_CODES", codes);
        StandInSetup.SetEnvironment("STANDIN_UI_RETRY", "true");
        StandInSetup.SetEnvironment("STANDIN_UI_OUT", heard);
        RegistryManager.WriteRegValue(RegistryQueries.RegistryApplicationUiExecutable, Path.Combine(tools, "standin-ui"));

        // Behind the signature check, which no installer passes on this host: the installation from where it begins.
        typeof(Installer).GetMethod("InstallClient", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(new Installer("/S /X"), [Path.Combine(tools, "standin-installer")]);

        Assert.Empty(File.ReadAllText(codes));
        Assert.Equal(["show", "retry_with_input: True", "progress", "show", "exit"], File.ReadAllLines(heard));
    }

    [Fact]
    public void AnAlwaysOnServiceUpdatesAgainAfterAPipeInstallWasRefused()
    {
        var logic = new WindowsAlwaysOnVersionUpdateLogic();
        try
        {
            Assert.False(logic.RunFromPath(Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "missing installer.exe")));
            Assert.True(logic.TriggerVersionUpdate("http://127.0.0.1:1/installer.exe", false));
        }
        finally
        {
            // Its pipe server holds the updater pipe's one instance, which the other tests need.
            ((IDisposable)typeof(WindowsAlwaysOnVersionUpdateLogic).GetField("_updaterPipeServer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(logic)!).Dispose();
        }
    }
}
