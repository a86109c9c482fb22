namespace Stratus.WindowsClient.Resources;

/// <summary>
/// Folders where the client keeps its logs, profiles and temporary files.
/// </summary>
public static class ProgramPaths
{
    private const string ProductFolder = "EvsaTix";

    public static readonly string TempEvsaTixPath = Path.Combine(Path.GetTempPath(), ProductFolder);

    public static string GetLogsPath()
    {
        return Path.Combine(GetLocalProfilePath(), "Logs");
    }

    /// <summary>
    /// The profile folder of the account the process runs as (the user's, or the service account's).
    /// </summary>
    public static string GetLocalProfilePath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductFolder);
    }
}
