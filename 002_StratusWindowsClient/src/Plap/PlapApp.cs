/*
 * Starts the headless client. A background thread installs any client update staged for after a
 * reboot, while the business logic starts at the same time, and the caller may block until the
 * business logic thread ends. The staged update is marked by a file whose path is kept in the
 * registry. Deleting that file afterwards makes the next run return early.
 */
using System;
using System.IO;
using Shared.Client.Logic.Factory;
using Microsoft.Win32;
using Shared.Client;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility;
using Shared.Utility.Thread;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Stratus.WindowsClient.Updater;

namespace Stratus.WindowsClient.Plap;

public class PlapApp : Shared.Client.App.ApplicationContext
{
    public PlapApp(LogicFactory logicFactory) : base(logicFactory, false)
    {
    }

    public void Run(bool blocking = false)
    {
        // Install any pending rebooted client updates.
        LongThread.Run(StartClientInstallation, "headless app async install");

        StartBusinessLogic();

        if (blocking)
            WaitForBusinessLogicThread();
    }

    private void StartClientInstallation()
    {
        var rebootLocation = RegistryManager.ReadRegValue(RegistryQueries.RegistryAutoUpdateRebootFileLocationQuery);

        if (string.IsNullOrEmpty(rebootLocation)) 
            return;

        if (!File.Exists(rebootLocation)) 
            return;

        // Install runs before the delete and outside the try, so an exception from it skips the
        // delete; only a failed delete is caught and logged.
        InstallOnReboot.Install();

        try
        {
            File.Delete(rebootLocation);
        }
        catch (Exception e)
        {
            Log.Warn("could not remove reboot file with reason " + e.Message);
        }
    }
}
