using System.Diagnostics;
using Shared.Debug;

namespace Stratus.WindowsClient.Updater;

/// <summary>
/// Runs an installer silently and judges its exit code.
/// </summary>
public static class InstallerUtils
{
    /// <summary>
    /// Runs the installer with the arguments and waits for it; false when it could not be started.
    /// </summary>
    public static bool RunInstaller(string path, string args, out int exitCode)
    {
        exitCode = -1;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false });
            if (process == null)
            {
                Log.Error($"Installer '{path}' did not start.");
                return false;
            }

            process.WaitForExit();
            exitCode = process.ExitCode;
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Error($"Installer '{path}' could not be started: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// The installer succeeded when it exited with 0.
    /// </summary>
    public static bool VerifyExitCode(int exitCode) => exitCode == 0;
}
