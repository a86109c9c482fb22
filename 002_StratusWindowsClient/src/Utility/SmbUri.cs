using System.Diagnostics;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.Utility;

/// <summary>
/// Opens an smb URI ("smb://host[/share[/path]]") as a UNC path in Windows Explorer.
/// </summary>
public static class SmbUri
{
    /// <summary>
    /// Throws when the URI is not a valid smb URI or Explorer cannot be started.
    /// </summary>
    public static void Run(string uri)
    {
        var smbUri = new Uri(uri);
        if (smbUri.Scheme != "smb" || Uri.CheckHostName(smbUri.Host) == UriHostNameType.Unknown)
        {
            throw new ArgumentException($"'{uri}' is not a valid smb URI.");
        }

        var uncPath = @"\\" + smbUri.Host + Uri.UnescapeDataString(smbUri.AbsolutePath).TrimEnd('/').Replace('/', '\\');

        var startInfo = new ProcessStartInfo(Path.Combine(WindowsPaths.WindowsPath, "explorer.exe")) { UseShellExecute = false };
        startInfo.ArgumentList.Add(uncPath);
        Process.Start(startInfo)?.Dispose();
    }
}
