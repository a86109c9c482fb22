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

    public bool ShouldIBeRunning => true;

    public bool Pause
    {
        set
        {
            // The desktop client is never paused.
        }
    }

    public void ClearCookies()
    {
        WindowsProxyAutoConfig.InternetSetOption(IntPtr.Zero, InternetOptionEndBrowserSession, IntPtr.Zero, 0);
    }
}
