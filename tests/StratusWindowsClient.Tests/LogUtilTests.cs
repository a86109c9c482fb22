/*
 * Checks that the log level comes from the registry value. A level name parses, while an unknown
 * name or a missing value makes ReadLogLevelRegistry return false.
 */
using Shared.Debug;
using Stratus.WindowsClient.Application.Utility;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace StratusWindowsClient.Tests;

public class LogUtilTests
{
    [Fact]
    public void LevelComesFromTheRegistry()
    {
        // WriteRegValue must report success for the read to mean anything.
        Assert.True(RegistryManager.WriteRegValue(RegistryQueries.RegistryLogLevel, "Trace"));
        Assert.True(LogUtil.ReadLogLevelRegistry(out var level));
        Assert.Equal(LogLevel.Trace, level);

        // A name that is no LogLevel makes the read fail.
        RegistryManager.WriteRegValue(RegistryQueries.RegistryLogLevel, "loud");
        Assert.False(LogUtil.ReadLogLevelRegistry(out _));

        // Leaves the value absent after the test, and the read fails then too.
        RegistryManager.RemoveRegValue(RegistryQueries.RegistryLogLevel);
        Assert.False(LogUtil.ReadLogLevelRegistry(out _));
    }
}
