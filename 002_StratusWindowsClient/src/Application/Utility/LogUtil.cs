using Shared.Debug;
using Shared.Extensions;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.Application.Utility;

public static class LogUtil
{
    /// <summary>
    /// Reads the machine-wide log level ("info", "debug", "trace", ...) from the registry; false
    /// when it is not set or not a level name.
    /// </summary>
    public static bool ReadLogLevelRegistry(out LogLevel level)
    {
        var parsed = RegistryManager.ReadRegValue(RegistryQueries.RegistryLogLevel)?.ToLogLevel();
        level = parsed ?? LogLevel.Info;
        return parsed.HasValue;
    }
}
