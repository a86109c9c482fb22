using System.Runtime.InteropServices;

namespace Stratus.WindowsClient.Utility;

/// <summary>
/// Waits for the Windows shell of the session, whose taskbar is the window class "Shell_TrayWnd".
/// </summary>
public static class WaitForShell
{
    private const int PollIntervalMs = 500;

    /// <summary>
    /// True as soon as the taskbar window exists; false when it has not appeared within the timeout.
    /// </summary>
    public static bool WaitForTrayLoaded(int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (FindWindow("Shell_TrayWnd", null) == IntPtr.Zero)
        {
            if (Environment.TickCount64 >= deadline)
            {
                return false;
            }

            Thread.Sleep(PollIntervalMs);
        }

        return true;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW")]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
}
