/*
 * Drives a client update from download to launch. TriggerVersionUpdate runs the OnTriggerUpdate
 * hook, raises Downloading and starts the FileDownloader, whose completion and error events,
 * subscribed in the constructor, feed the private handlers. On completion the installer is
 * verified, passed to OnDownloadComplete and recorded through
 * SettingsManager.HasPendingVersionUpdate. A non-forced update then hands StartUpdating to
 * listeners in a Complete result, while a forced one calls StartUpdating at once. Subclasses
 * supply StartUpdating and may override the verification and preparation hooks, whose defaults
 * accept every file and do nothing.
 */
using System;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public abstract class VersionUpdateLogic : IVersionUpdateLogic
    {
        protected readonly ISettingsManager SettingsManager;

        private readonly FileDownloader _fileDownloader;

        protected readonly string InstallerDownloadTempPath;

        public event UpdateStateChangedDelegate UpdateStateChanged;

        /// <summary>
        /// The short constructor builds a downloader that uses the same temp path as
        /// InstallerDownloadTempPath; the longer one accepts any downloader.
        /// </summary>
        protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath) : this(settingsManager, installerDownloadTempPath, new FileDownloader(installerDownloadTempPath))
        { }

        protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath, FileDownloader fileDownloader)
        {
            InstallerDownloadTempPath = installerDownloadTempPath;
            SettingsManager = settingsManager;

            _fileDownloader = fileDownloader;
            _fileDownloader.OnDownloadCompleted += HandleOnDownloadCompleted;
            _fileDownloader.OnDownloadErrored += HandleOnDownloadError;
        }

        #region CLIENT VERSION UPDATE

        public abstract bool StartUpdating(out ErrorMessage errorMessage);

        /// <summary>
        /// The returned true only reports that the download was started; its outcome arrives later
        /// through UpdateStateChanged, and the value returned by OnTriggerUpdate does not affect
        /// the flow.
        /// </summary>
        public bool TriggerVersionUpdate(string url, bool forceUpdate)
        {
            OnTriggerUpdate(url);

            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Downloading));

            _fileDownloader.Download(url, forceUpdate);

            return true;
        }

        private void HandleOnDownloadCompleted(string filePath, bool forceUpdate, bool cachedFile)
        {
            // A cached file is resolved into the temp folder by file name: with temp path T and a
            // filePath ending in setup.exe, the installer path becomes T/setup.exe; a fresh
            // download is used as given.
            var downloadedInstallerPath = cachedFile ? Path.Combine(InstallerDownloadTempPath, Path.GetFileName(filePath)) : filePath;

            // Verify installer
            if (!VerifyInstaller(downloadedInstallerPath))
            {
                // An unverified installer is deleted and the update ends in the Error state.
                Log.Warn("Installer was downloaded but not verified");

                try
                {
                    // File.Delete does not throw for a missing file, and a missing folder is
                    // ignored below; other I/O errors leave this handler.
                    File.Delete(downloadedInstallerPath);
                }
                catch (DirectoryNotFoundException)
                { /* Ignore since an non existent file is as deleted */ }

                UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
                return;
            }

            // Trigger update
            Log.Info($"Package download finished to '{downloadedInstallerPath}'");

            try
            {
                // If the subclass hook throws, the pending-update flag is not set and the update
                // ends in the Error state.
                OnDownloadComplete(downloadedInstallerPath);
            }
            catch (Exception e)
            {
                Log.Error($"Could not prepare the downloaded installer: {e.Message}");
                UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
                return;
            }

            // Remember pending software update
            SettingsManager.HasPendingVersionUpdate = true;

            // The Complete result passes the StartUpdating method as its delegate with no update
            // link, leaving the start to whoever handles the event.
            if (!forceUpdate)
            {
                // For non forced installation, notify the UI about the completed action
                UpdateStateChanged?.Invoke(new UpdateClientResult(StartUpdating, null));
                return;
            }

            // Starting the software update now, only for forced updates (automatic and manual non-forced updates are manually started by the user)
            var result = StartUpdating(out var errorMessage);
            // A successful forced start raises no further event from here; on failure the pending
            // flag set above remains true.
            if (!result) {
                Log.Error(errorMessage?.Message ?? "Automatic software upgrade failed.");
                UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
            }
        }

        protected virtual bool OnTriggerUpdate(string url)
        {
            return true;
        }

        protected virtual void OnDownloadComplete(string filePath)
        { }

        /// <summary>
        /// Default verification accepts every file; a subclass that overrides it to return false
        /// causes the installer to be deleted and the Error state to be raised.
        /// </summary>
        protected virtual bool VerifyInstaller(string filePath)
        {
            return true;
        }

        /// <summary>
        /// The exception is not logged or forwarded; listeners only see the Error state.
        /// </summary>
        private void HandleOnDownloadError(Exception exception)
        {
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
        }

        /// <summary>
        /// Reads the persisted flag set after a successful download; nothing in this class clears
        /// it.
        /// </summary>
        public bool HasPendingVersionUpdate()
        {
            return SettingsManager.HasPendingVersionUpdate;
        }
        #endregion CLIENT VERSION UPDATE
    }
}
