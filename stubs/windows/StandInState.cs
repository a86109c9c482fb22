// Stand-in (Linux host): where the Windows stand-ins keep their state, the folder named by
// WINDOWS_STANDIN_DIR (default ~/.windows-standin).
namespace StandIn.Windows;

internal static class StandInState
{
    public static string Folder(string name)
    {
        var root = Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR");
        if (string.IsNullOrEmpty(root))
        {
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".windows-standin");
        }

        var folder = Path.Combine(root, name);
        Directory.CreateDirectory(folder);
        return folder;
    }
}
