using System.Runtime.InteropServices;
using Shared.Client.App.Interfaces;
using Stratus.WindowsClient.Proxy;

namespace Stratus.WindowsClient.Application;

/// <summary>
/// The desktop user's client: it always runs, and a sign-out ends the browser session so the
/// next browser sign-in starts afresh.
/// </summary>
public class UserPlatformTools : IPlatformTools
{
    private const int InternetOptionEndBrowserSession = 42;

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo plii);

    public bool ShouldIBeRunning => true;

    public bool Pause
    {
        set
        {
            // The desktop client is never paused.
        }
    }

    /// <summary>
    /// Seconds since the user's last keyboard or mouse input in this session.
    /// </summary>
    public int UserSecondsIdle
    {
        get
        {
            var lastInput = new LastInputInfo { cbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
            return GetLastInputInfo(ref lastInput) ? (int)(((uint)Environment.TickCount - lastInput.dwTime) / 1000) : 0;
        }
    }

    public void ClearCookies()
    {
        WindowsProxyAutoConfig.InternetSetOption(IntPtr.Zero, InternetOptionEndBrowserSession, IntPtr.Zero, 0);
    }
}
