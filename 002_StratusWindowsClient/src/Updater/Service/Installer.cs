/*
 * Runs an update installer and rejects a new request while one is still in progress. The given
 * file is copied to a uniquely named temp file, its access list is cut down to the current
 * account, its certificate is checked, and only then is it run on a background thread. RunFromPath
 * does these checks synchronously under a lock and returns false on any failure, deleting the temp
 * copy. On success it returns true at once, while the installation, with its progress UI and retry
 * loop, continues on the background thread.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Optional.Collections;
using Shared.Debug;
using Shared.Utility;
using Shared.Utility.Thread;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils;
using File = Shared.Utility.Filesystem;

namespace Stratus.WindowsClient.Updater.Service;

public class Installer : IInstaller, IDisposable
{
    /// <summary>
    /// This value only appears in the log message: 150 MiB is 157,286,400 bytes, which divided by
    /// 1,000,000 and rounded up gives 158.
    /// </summary>
    private static readonly decimal AllowedMaxFileSizeMb = Math.Ceiling(AllowedMaxFileSize / 1000m / 1000m);
    private const long AllowedMaxFileSize = 1024L * 1024 * 150;
    private bool _installationInProgress;
    private readonly string _installerArgs;
    private const int InstallerCopyMaxRetries = 3;
    private const int InstallerCopyTimeout = 500;
    private readonly object _installationLock = new();

    public Installer(string installerArgs)
    {
        _installerArgs = installerArgs;
    }

    public bool RunFromPath(string path)
    {
        // A fresh GUID on each call keeps separate or leftover copies from colliding on the same
        // file name.
        var tempInstallerPath = Path.Combine(ProgramPaths.TempEvsaTixPath, Guid.NewGuid().ToString() + " installer.exe");
        Log.Info($"Installer file will be copied to {tempInstallerPath}");

        lock (_installationLock)
        {
            if (_installationInProgress)
            {
                Log.Warn("An installation is already in progress");
                return false;
            }

            _installationInProgress = true;
            // Copying and verification run while the lock is held, so a second caller blocks until
            // they finish and then sees the flag if this attempt succeeded.
            var verifyRes = RunAndVerifyInstaller(path, tempInstallerPath);
            if (!verifyRes)
            {
                File.RemoveFileIfExists(tempInstallerPath);
                Log.Info("Auto-update failed.");
                _installationInProgress = false;
                return false;
            }
        }

        // The flag is cleared only when the background installation ends, including when it ends
        // in an exception, because StartInstallation catches everything.
        void Installation() { StartInstallation(tempInstallerPath); _installationInProgress = false; }

        LongThread.Run(Installation, "installer_thread");
        return true;
    }

    public void Dispose()
    {
        _installationInProgress = false;
    }

    private static bool RunAndVerifyInstaller(string path, string tempInstallerPath)
    {
        // Installers on network shares, and paths that are not absolute, are refused before any copy.
        if (!Uri.TryCreate(path, UriKind.Absolute, out var uri) || uri.IsUnc)
        {
            Log.Warn($"Installer in path {path} is on a network drive or not absolute");
            return false;
        }

        if (!System.IO.File.Exists(path))
        {
            Log.Warn($"Could not locate installer in path '{path}'.");
            return false;
        }

        var copyStatus = false;
        // Each attempt calls RobustCopy, which itself tries up to three copies, so as many as nine
        // copy attempts with 500 ms pauses can happen.
        for (var i = 0; i < InstallerCopyMaxRetries; i++)
        {
            copyStatus = RobustCopy(path, tempInstallerPath);
            if (copyStatus)
            {
                break;
            }
            Thread.Sleep(InstallerCopyTimeout);
        }

        if (!copyStatus)
        {
            Log.Warn("Failed to copy and set permissions of installer file.");
            return false;
        }
        // The access list is cut down before the certificate check, so the bytes that are checked
        // sit in a file that grants rights only to the current account.
        if (!RestrictedPermissions(tempInstallerPath))
        {
            return false;
        }

        if (!Verification.VerifyCert(tempInstallerPath))
        {
            Log.Warn("Certificate could not be verified");
            return false;
        }

        return true;
    }

    private static bool RobustCopy(string path, string tempInstallerPath, int copyRetries = InstallerCopyMaxRetries)
    {
        long srcSize;
        try
        {
            srcSize = new FileInfo(path).Length;
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to get file info from '{path}' with reason '{e.Message}'.");
            return false;
        }

        // The source size is read once and reused: files over 150 MiB are refused, and each copy
        // below is accepted only if its size matches this value.
        if (srcSize > AllowedMaxFileSize)
        {
            Log.Warn($"Installer in path '{path}' is bigger than '{AllowedMaxFileSizeMb}' MB.");
            return false;
        }

        try
        {
            // A failed directory creation is only logged, and the copy attempts still run
            // afterwards.
            File.CreateDirectory(Path.GetDirectoryName(tempInstallerPath) ?? "");
        }
        catch (Exception e)
        {
            Log.Warn("Failed to create directory. Reason: '" + e.Message + ".'");
        }

        var installerExists = false;
        for (var i = 0; i < copyRetries; i++)
        {
            File.RemoveFileIfExists(tempInstallerPath);
            installerExists = File.CopyAndVerifySize(path, tempInstallerPath, srcSize);
            if (installerExists)
            {
                break;
            }

            Thread.Sleep(InstallerCopyTimeout);
        }

        if (installerExists)
        {
            return true;
        }

        Log.Warn("Failed to copy installer file.");
        return false;
    }
    private static bool RestrictedPermissions(string filePath)
    {
        try
        {
            var file = new FileInfo(filePath);
            var acl = file.GetAccessControl();
            // Turns off inheritance and drops inherited rules; the loop then removes the explicit
            // ones, leaving full control for the running account as the only rule.
            acl.SetAccessRuleProtection(true, false);

            var rules = acl.GetAccessRules(true, true, typeof(NTAccount));
            foreach (var rule in rules)
            {
                acl.RemoveAccessRule((FileSystemAccessRule)rule);
            }

            using var identity = WindowsIdentity.GetCurrent();
            acl.AddAccessRule(new FileSystemAccessRule(identity.Name, FileSystemRights.FullControl, AccessControlType.Allow));
            file.SetAccessControl(acl);
            return true;
        }
        catch (Exception e)
        {
            Log.Warn("Permission failure '" + e.Message + "'.");
            return false;
        }
    }

    private void StartInstallation(string path)
    {
        Log.Info("Running verified installer");
        try
        {
            InstallClient(path);
        }
        catch (Exception e)
        {
            Log.Warn("Failure during installation " + e.Message + " and reason " + e.StackTrace);
        }
    }

    private void InstallClient(string installerPath)
    {
        using var installationUi = new InstallationUi();
        ProcessUtils.CloseEvsatix();

        Log.Debug("Starting installer UI");
        if (!installationUi.Start())
        {
            Log.Warn("Could not start updater UI");
            return;
        }

        // Each pass shows the UI and runs the installer. The loop ends on an accepted exit code or
        // when the user cancels, and a retry switches the UI to progress before the next pass.
        while (true)
        {
            Log.Info("Show installation");
            installationUi.Show();

            if (InstallerUtils.RunInstaller(installerPath, _installerArgs, out var exitCode))
            {
                if (InstallerUtils.VerifyExitCode(exitCode))
                {
                    Log.Info("Client was successfully installed");
                    break;
                }
            }

            // This line is reached both when the installer could not be run and when its exit code
            // was rejected.
            Log.Warn($"Installer failed with exit code {exitCode}");
            // Blocks until the user answers; if the pipe never connected, this throws and
            // StartInstallation logs the exception.
            var retry = installationUi.ShowRetryAndGetInput();
            if (retry)
            {
                Log.Info("Retry installation");
                installationUi.ShowProgress();
            }
            else
            {
                Log.Info("User pressed cancel");
                break;
            }
        }
    }
}
