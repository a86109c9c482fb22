/*
 * Builds the start info that runs a .ps1 script through PowerShell in a hidden window, with the
 * user profile folder as the working directory.
 */
namespace Stratus.WindowsClient.SystemInformation.Script;

using System.Diagnostics;
using Path = Resources.WindowsPaths;
using static System.Environment;

/// <summary>
/// PowerShell Script execution handler
/// </summary>
internal class PowerShellScriptExtension() : Shared.Client.DeviceClaims.Implementations.ScriptExtensionHandler(".ps1")
{
    /// <inheritdoc/>
    public override ProcessStartInfo CreateProcessInfo(string filePath, string args)
    {
        // The script path is quoted so a path with spaces stays one argument, while args are
        // appended as given, so callers must quote them; -inputformat none and -NonInteractive
        // stop the process from waiting on input.
        return new ProcessStartInfo
        {
            FileName = Path.PowerShellPath,
            Arguments = "-inputformat none -ExecutionPolicy RemoteSigned -NonInteractive -NoProfile -File \"" + filePath + "\" " + args,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = GetFolderPath(SpecialFolder.UserProfile)
        };
    }
}
