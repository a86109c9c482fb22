/*
 * Adds Windows-specific steps to VersionUpdateLogic. Before a download, it prepares
 * InstallerDownloadTempPath. After the download, it records the file path in settings and checks
 * the installer's certificate. StartUpdating then asks a separate update service, through
 * UpdaterClient, to run the installer instead of running it in this process.
 */
using Shared.Debug;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Utility;
using SettingsManager = Stratus.WindowsClient.SettingsManagement.SettingsManager;

namespace Stratus.WindowsClient.Updater
{
    public class WindowsVersionUpdateLogic : VersionUpdateLogic
    {
        private readonly SettingsManager _settingsManager;

        public WindowsVersionUpdateLogic(SettingsManager settingsManager, string installerDownloadTempPath) : base(settingsManager, installerDownloadTempPath)
        {
            _settingsManager = settingsManager;
        }

        /// <summary>
        /// Returns false, which refuses the update, when the folder can't be created or IsLink
        /// reports it as a link. A folder that already exists skips creation.
        /// </summary>
        protected override bool OnTriggerUpdate(string url)
        {
            if (!Directory.Exists(InstallerDownloadTempPath))
            {
                try
                {
                    Filesystem.CreateDirectory(InstallerDownloadTempPath);
                }
                catch (Exception e)
                {
                    Log.Warn("Could not find or create path " + InstallerDownloadTempPath + " with reason " + e.Message);
                    return false;
                }
            }

            if (Filesystem.IsLink(InstallerDownloadTempPath, false))
            {
                Log.Warn("Bad permissions on path " + InstallerDownloadTempPath);
                return false;
            }

            return true;
        }

        protected override void OnDownloadComplete(string filePath)
        {
            // The path is kept in settings rather than in a field, and StartUpdating reads it back
            // from there.
            _settingsManager.UpdateExecutableName = filePath;
        }

        protected override bool VerifyInstaller(string filePath)
        {
            return Verification.VerifyCert(filePath);
        }

        /// <summary>
        /// Returns ClientUpdateServiceError only when the connection can't be started. A missing
        /// file, a refused request or an exception while sending all return ClientUpdateStartError.
        /// </summary>
        public override bool StartUpdating(out ErrorMessage errorMessage)
        {
            var path = _settingsManager.UpdateExecutableName;
            if (!File.Exists(path))
            {
                Log.Error("Could not start update because installer executable could not be found in path '" + path + "'");

                errorMessage = new ErrorMessage(DisplayMessages.ClientUpdateStartError);
                return false;
            }

            // The using block disposes the client on every exit, including the early return after
            // a failed Start.
            using (var client = new UpdaterClient())
            {
                try
                {
                    client.Start();
                }
                catch (Exception e)
                {
                    Log.Warn("Could not start connection to update service with reason: '" + e.Message + "'");
                    errorMessage = new ErrorMessage(DisplayMessages.ClientUpdateServiceError);
                    return false;
                }

                try
                {
                    // The pending flag is cleared through the SettingsManager type before the
                    // request is sent, so it stays cleared even when TryUpdate returns false or
                    // throws.
                    SettingsManager.HasPendingVersionUpdate = false;
                    if (client.TryUpdate(path))
                    {
                        errorMessage = null;
                        return true;
                    }

                    Log.Warn("Update service could not start the installer, check service logs");
                }
                catch (Exception e)
                {
                    Log.Warn("Could not send update message to service with reason " + e.Message);
                }
            }

            errorMessage = new ErrorMessage(DisplayMessages.ClientUpdateStartError);
            return false;
        }
    }
}
