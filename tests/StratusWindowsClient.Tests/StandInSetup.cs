using System.Runtime.CompilerServices;

namespace StratusWindowsClient.Tests;

/// <summary>
/// Points the Windows stand-ins at a fresh state folder before any test runs.
/// </summary>
internal static class StandInSetup
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var folder = Path.Combine(Path.GetTempPath(), "stratus-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("WINDOWS_STANDIN_DIR", folder);
        // Logs and profiles (LocalApplicationData) go there too.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }
}
