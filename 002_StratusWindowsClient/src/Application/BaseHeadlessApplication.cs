using Shared.Debug;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.Application.Utility;

namespace Stratus.WindowsClient.Application;

/// <summary>
/// A Windows service: its configuration comes from CreateConfiguration, and it logs to a file of its own.
/// </summary>
public abstract class BaseHeadlessApplication : BaseEmptyApplication
{
    public override void SetupLog(LogLevel parsedLogLevel)
    {
        SetupServiceLog(parsedLogLevel, "service");
    }

    public abstract override WindowsLogicConfiguration CreateConfiguration();

    /// <summary>
    /// The registry level, if present, overrides the command-line level.
    /// </summary>
    public static void SetupServiceLog(LogLevel parsedLogLevel, string logName)
    {
        Log.Level = LogUtil.ReadLogLevelRegistry(out var registryLevel) ? registryLevel : parsedLogLevel;
        Log.Logger = new FileLog(ProgramPaths.GetLogsPath(), logName);
    }
}
