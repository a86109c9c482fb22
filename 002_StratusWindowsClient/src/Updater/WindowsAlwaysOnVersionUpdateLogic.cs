using System.Diagnostics;
using Shared.Debug;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Types;
using Stratus.WindowsClient.Updater.Service;

namespace Stratus.WindowsClient.Updater
{
    /// <summary>
    /// Update logic for the always-on service mode. It also serves install requests sent by the
    /// desktop client over a named pipe. One _installReady flag guards both paths, so only one
    /// install runs at a time.
    /// </summary>
    public class WindowsAlwaysOnVersionUpdateLogic : WindowsServiceVersionUpdateLogic, IInstaller
    {
        private bool _installReady = true;
        /// <summary>
        /// Leading space matters. The value is appended directly to InstallerArgs, giving "/S /O /X
        /// /A".
        /// </summary>
        private const string InstallerAutoStartArg = " /A";
        private Installer _installer;
        private readonly UpdaterPipeServer _updaterPipeServer;
        protected override string InstallerArgs
        {
            get { return "/S /O /X"; }
        }

        public WindowsAlwaysOnVersionUpdateLogic()
        {
            // The pipe server starts in the constructor. Requests can arrive before the caller
            // finishes setup.
            _updaterPipeServer = new UpdaterPipeServer(this, "evsatix.updater.service", "UpdaterPipeServer");
            _updaterPipeServer.Start();
        }

        public bool RunFromPath(string filePath)
        {
            // A pipe request made while an install is active or pending is refused, not queued.
            if (!_installReady)
            {
                return false;
            }

            // The flag stays set while a started installation runs; an installer that is refused
            // sets it back, so later installs are not refused as well.
            _installReady = false;
            _installer = new Installer(InstallerArgs + InstallerAutoStartArg);
            var started = _installer.RunFromPath(filePath);
            _installReady = !started;
            return started;
        }

        protected override bool CanTriggerUpdate()
        {
            if (!_installReady)
            {
                return false;
            }

            // The process name is compared case-insensitively against the user client's name.
            // Renaming that executable would stop this check from working.
            if (System.Diagnostics.Process.GetProcesses().Any(p => p.ProcessName.Equals("Evsatix SDP", StringComparison.OrdinalIgnoreCase)))
            {
                // Don't trigger update while the user client is running. Since we don't want to interrupt the
                // user, just wait for the next token renewal, or until the user manually triggers an update.
                Log.Info("User Client is running. Skipping auto-update until the next token renewal or manual trigger.");
                return false;
            }

            // Claimed here, before the download starts, so a second trigger during the download is
            // rejected.
            _installReady = false;
            return true;
        }

        protected override void OnUpdateError()
        {
            _installReady = true;
        }

        protected override void OnUpdateSuccessfullyFinished()
        {
            _installReady = true;
        }

        ~WindowsAlwaysOnVersionUpdateLogic()
        {
            _updaterPipeServer.Dispose();
            _installer?.Dispose();
        }
    }
}
