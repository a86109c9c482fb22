/*
 * Runs an unattended update. TriggerVersionUpdate first asks the subclass whether an update may
 * start, then downloads the installer into the system temp folder. When the download completes,
 * the path is stored and StartUpdating runs at once: it checks the path, checks the certificate,
 * runs the installer with the subclass's InstallerArgs and checks the exit code. Every failure
 * goes through UpdateFailed. Success calls only OnUpdateSuccessfullyFinished and raises no event.
 * A subclass that marks itself busy in CanTriggerUpdate must therefore clear that state in both
 * callbacks.
 */
using Shared.Debug;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Stratus.WindowsClient.Updater
{
    public abstract class WindowsServiceVersionUpdateLogic : IVersionUpdateLogic
    {
        public event UpdateStateChangedDelegate UpdateStateChanged;

        private readonly FileDownloader _fileDownloader;
        private string _filePath;
        private string _downloadUrl;

        protected abstract string InstallerArgs { get; }

        protected WindowsServiceVersionUpdateLogic()
        {
            _fileDownloader = new FileDownloader(Path.GetTempPath());
            _fileDownloader.OnDownloadCompleted += OnDownloadComplete;
            _fileDownloader.OnDownloadErrored += OnDownloadError;
        }

        private void OnDownloadComplete(string filePath, bool forceUpdate, bool cachedFile)
        {
            _filePath = filePath;
            StartUpdating(filePath);
        }

        private void OnDownloadError(Exception exception)
        {
            Log.Error("Client update download error: $" + _downloadUrl + " , $" + exception.Message);
            Log.Debug(exception.ToString());

            UpdateFailed();
        }

        /// <summary>
        /// CanTriggerUpdate may change subclass state, as the headless guard does, so it is called
        /// exactly once per request, before the download starts.
        /// </summary>
        public bool TriggerVersionUpdate(string url, bool forceUpdate)
        {
            if (!CanTriggerUpdate())
            {
                Log.Warn("Could not trigger update");
                return false;
            }

            _fileDownloader.Download(url, forceUpdate);
            _downloadUrl = url;
            return true;
        }

        public bool HasPendingVersionUpdate()
        {
            return false;
        }

        /// <summary>
        /// Retries with the path of the last completed download. Before any download that path is
        /// null, so the call fails through the empty-path check. errorMessage is always null, so
        /// callers learn of a failure only from the return value and the Error event.
        /// </summary>
        public virtual bool StartUpdating(out ErrorMessage errorMessage)
        {
            errorMessage = null;
            return StartUpdating(_filePath);
        }

        protected bool StartUpdating(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                Log.Error("Update failed, filepath is missing");
                UpdateFailed();
                return false;
            }

            if (!Verification.VerifyCert(filePath))
            {
                Log.Error("Could not verify certificate to run auto-update");
                UpdateFailed();
                return false;
            }

            Log.Info("Run headless installer");
            // A false return means the installer could not be run. A true return still needs its
            // exit code checked below.
            if (!InstallerUtils.RunInstaller(filePath, InstallerArgs, out int exitCode))
            {
                UpdateFailed();
                return false;
            }

            if (!InstallerUtils.VerifyExitCode(exitCode))
            {
                Log.Error($"Installer failed with exit code: {exitCode}");
                UpdateFailed();
                return false;
            }

            OnUpdateSuccessfullyFinished();
            return true;
        }

        /// <summary>
        /// The session hears of the failure (its status shows it), then the subclass releases its state.
        /// </summary>
        private void UpdateFailed()
        {
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
            OnUpdateError();
        }

        protected abstract bool CanTriggerUpdate();
        protected abstract void OnUpdateError();
        protected abstract void OnUpdateSuccessfullyFinished();
    }
}
