using System.Diagnostics;
using Shared.Debug;

namespace Stratus.WindowsClient.WindowsUtils;

/// <summary>
/// The running desktop client, as the installer needs it gone.
/// </summary>
public static class ProcessUtils
{
    private const string ClientProcessName = "Evsatix SDP";

    /// <summary>
    /// Ends every running desktop client, so that an installation can replace it.
    /// </summary>
    public static void CloseEvsatix()
    {
        foreach (var process in Process.GetProcessesByName(ClientProcessName))
        {
            using (process)
            {
                Log.Info($"Closing the client (process {process.Id}).");
                process.Kill(true);
                process.WaitForExit();
            }
        }
    }
}
