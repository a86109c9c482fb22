namespace Stratus.WindowsClient.Application.Logging.Settings.Logging;

public static class LogSettingNames
{
    /// <summary>
    /// The name of the proxy client's log file.
    /// </summary>
    public const string DefaultLogName = "client";
}
