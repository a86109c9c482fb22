using Shared.Debug;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.Updater;

/// <summary>
/// Installs the update left for the next start of the pre-logon service: the installer named by
/// the registry's reboot file location, verified as every installer is and run silently with the
/// pre-logon service's installer arguments.
/// </summary>
public static class InstallOnReboot
{
    private const string InstallerArgs = "/S /L /X";

    public static void Install()
    {
        var path = RegistryManager.ReadRegValue(RegistryQueries.RegistryAutoUpdateRebootFileLocationQuery);
        Log.Info($"Installing the update left for this start: '{path}'.");
        if (!Verification.VerifyCert(path))
        {
            Log.Error("Could not verify the certificate of the update left for this start.");
            return;
        }

        if (!InstallerUtils.RunInstaller(path, InstallerArgs, out var exitCode) || !InstallerUtils.VerifyExitCode(exitCode))
        {
            Log.Error($"The update left for this start failed with exit code {exitCode}.");
            return;
        }

        Log.Info("The update left for this start is installed.");
    }
}
