using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Shared.Debug;

namespace Stratus.WindowsClient.WindowsUtils;

/// <summary>
/// The Windows sessions the service has seen log on, each with its user (from Terminal Services).
/// </summary>
public static class Session
{
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;

    private static readonly ConcurrentDictionary<int, WindowsUser> Users = new();

    /// <summary>
    /// The user of a tracked session, or null.
    /// </summary>
    public static WindowsUser Get(int sessionId) => Users.GetValueOrDefault(sessionId);

    /// <summary>
    /// Tracks the session with its user; null when its user cannot be queried.
    /// </summary>
    public static WindowsUser Add(int sessionId)
    {
        var name = QuerySessionInformation(sessionId, WtsUserName);
        var domain = QuerySessionInformation(sessionId, WtsDomainName);
        if (string.IsNullOrEmpty(name))
        {
            Log.Warn($"No user in session '{sessionId}': error {Marshal.GetLastWin32Error()}.");
            return null;
        }

        var user = new WindowsUser(name, domain);
        Users[sessionId] = user;
        return user;
    }

    public static void Remove(int sessionId) => Users.TryRemove(sessionId, out _);

    private static string QuerySessionInformation(int sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
