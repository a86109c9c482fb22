using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Debug;

/// <summary>
/// Packs the client's logs, with what the current session adds, into a zip file.
/// </summary>
public class LogPackageHandler(IEnumerable<(string path, string label)> logPaths)
{
    /// <summary>
    /// Asked for the session's extra information, written into the given folder; gives the app
    /// shortcuts of the session.
    /// </summary>
    public event Func<string, AppShortcutStore> OnSaveLogs;

    /// <summary>
    /// The path of the zip file.
    /// </summary>
    public string SaveLogs()
    {
        var extraDirectory = Filesystem.CreateTempDirectory();
        var shortcuts = OnSaveLogs?.Invoke(extraDirectory);
        if (shortcuts != null)
        {
            File.WriteAllText(Path.Combine(extraDirectory, "shortcuts.json"), shortcuts.ToJson(Serializer.IndentedJson));
        }

        var zipPath = Filesystem.CreateTempZipFromPaths(logPaths.Append((extraDirectory, "session")));
        Filesystem.RemoveFolder(extraDirectory);
        Log.Info($"Logs saved to '{zipPath}'.");
        return zipPath;
    }
}
