using System.Diagnostics;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.Utility;

/// <summary>
/// Opens an ssh URI ("ssh://[user@]host[:port]") with the Windows OpenSSH client in this console.
/// </summary>
public static class SshUri
{
    /// <summary>
    /// Shows the console, runs ssh in it and waits until the session ends. Throws when the URI is
    /// not a valid ssh URI or ssh cannot be started.
    /// </summary>
    public static void Run(string uri, IntPtr consoleHandle)
    {
        var sshUri = new Uri(uri);
        if (sshUri.Scheme != "ssh" || Uri.CheckHostName(sshUri.Host) == UriHostNameType.Unknown)
        {
            throw new ArgumentException($"'{uri}' is not a valid ssh URI.");
        }

        var startInfo = new ProcessStartInfo(WindowsPaths.SshPath) { UseShellExecute = false };
        var user = Uri.UnescapeDataString(sshUri.UserInfo.Split(':')[0]);
        if (user.Length > 0)
        {
            startInfo.ArgumentList.Add("-l");
            startInfo.ArgumentList.Add(user);
        }

        if (!sshUri.IsDefaultPort)
        {
            startInfo.ArgumentList.Add("-p");
            startInfo.ArgumentList.Add(sshUri.Port.ToString());
        }

        startInfo.ArgumentList.Add(sshUri.Host);

        UtilityApplication.ShowWindow(consoleHandle, UtilityApplication.SW_SHOW);
        using var process = Process.Start(startInfo)!;
        process.WaitForExit();
    }
}
