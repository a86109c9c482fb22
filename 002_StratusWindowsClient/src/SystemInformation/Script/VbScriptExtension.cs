/*
 * Builds the start info that runs a .vbs script with cscript in a hidden window, with the user
 * profile folder as the working directory.
 */
namespace Stratus.WindowsClient.SystemInformation.Script;

using System.Diagnostics;
using static System.Environment;

/// <summary>
/// VBScript execution handler
/// </summary>
internal class VbScriptExtension() : Shared.Client.DeviceClaims.Implementations.ScriptExtensionHandler(".vbs")
{
    /// <inheritdoc/>
    public override ProcessStartInfo CreateProcessInfo(string filePath, string args)
    {
        // //Nologo suppresses the cscript banner so output holds only the script's own text; the
        // file path is quoted and args follow it unchanged.
        return new ProcessStartInfo
        {
            FileName = "cscript",
            Arguments = "//Nologo \"" + filePath + "\" " + args,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = GetFolderPath(SpecialFolder.UserProfile)
        };
    }
}
