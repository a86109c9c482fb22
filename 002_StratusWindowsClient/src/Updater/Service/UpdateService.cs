/*
 * Hosts the updater as a system service. At construction it builds the installer and the
 * named-pipe server that hands installer requests to it, and reads the upgrade folder location
 * from the registry. StartService registers a logger for unhandled exceptions, launches background
 * cleanup, then starts the pipe server. Dispose stops the pipe server, clears the installer's
 * in-progress flag and cancels the cleanup token.
 */
using Microsoft.Win32;
using Shared.Extensions;
using Shared.Service.Interfaces;
using Shared.Utility;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Registry;
using File = Shared.Utility.Filesystem;
using Log = Shared.Debug.Log;
using Resources = Stratus.WindowsClient.Resources;


namespace Stratus.WindowsClient.Updater.Service;

public class UpdateService : ISystemService
{
    private const int MaxTriesRemoveUpgradeFolder = 3;
    private const int RemoveUpgradeFolderWaitTime = 1000;

    private readonly UpdaterPipeServer _updaterPipeServer;
    private readonly Installer _installer;
    private readonly string _upgradeDir;
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public UpdateService()
    {
        _installer = new Installer("/S /X");
        _updaterPipeServer = new UpdaterPipeServer(_installer, "evsatix.updater.service", "UpdaterPipeServer");
        _upgradeDir = Stratus.WindowsClient.WindowsUtils.Registry.RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterUpgradeLocationQuery);
    }

    public void Dispose()
    {
        _updaterPipeServer.Dispose();
        _installer.Dispose();
        _cancellationTokenSource.Cancel();
    }

    /// <summary>
    /// Starts three independent tasks and returns without waiting for them: emptying the installer
    /// temp folder, removing the upgrade folder when the registry marks an upgrade, and deleting
    /// the installation's Updater\Current folder.
    /// </summary>
    private void RemoveTasks(CancellationToken cancellationToken)
    {
        Task.Run(() =>
        {
            try
            {
                File.RemoveFilesInFolder(Resources.ProgramPaths.TempEvsaTixPath);
            }
            catch (Exception)
            {
                Log.Warn("Failed to clean installer temp folder.");

            }

        }, cancellationToken);

        Log.Debug("Check for upgrade leftovers to remove");
        Task.Run(() =>
        {
            var upgraded = Stratus.WindowsClient.WindowsUtils.Registry.RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterUpgradedQuery) == "1";

            if (!upgraded)
            {
                return;
            }

            Log.Debug("Service has been upgraded, remove leftover files");

            // Because the bound is inclusive, this makes four tries, i = 0 to 3, and only the last
            // one, i == 3, asks for a forced removal.
            for (var i = 0; i <= MaxTriesRemoveUpgradeFolder; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;
                var shouldForceRemove = i == MaxTriesRemoveUpgradeFolder;
                if (File.RemoveFolder(_upgradeDir, shouldForceRemove))
                {
                    Log.Info("Upgrade files successfully removed");
                    // Resetting the flag to "0" stops later starts from repeating the removal.
                    Stratus.WindowsClient.WindowsUtils.Registry.RegistryManager.WriteRegValue<string>(RegistryQueries.RegistryUpdaterUpgradedQuery, "0");
                    return;
                }

                // Waiting on the token's handle instead of sleeping lets Dispose end the wait at
                // once; the next pass then sees the cancellation and stops.
                cancellationToken.WaitHandle.WaitOne(RemoveUpgradeFolderWaitTime);
            }
            // This is also logged when cancellation ended the loop early.
            Log.Warn("Upgrade folder could not be fully removed");
        }, cancellationToken);

        Task.Run(() =>
        {
            var installationDir = Stratus.WindowsClient.WindowsUtils.Registry.RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationInstallationDirectory);
            var updaterCurrentDir = Path.Combine(installationDir, "Updater", "Current");
            File.RemoveFolder(updaterCurrentDir);

        }, cancellationToken);
    }

    public void StartService(bool blocking = false)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var exception = (Exception)args.ExceptionObject;
            Log.Fatal("Update service".CreateCallerLog($"Unhandled exception '{exception}'"));
        };

        RemoveTasks(_cancellationTokenSource.Token);
        _updaterPipeServer.Start();
    }
}
