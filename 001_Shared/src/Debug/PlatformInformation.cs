/*
 * Detects the running OS through RuntimeInformation and also gives its description text.
 */
using System.Runtime.InteropServices;

namespace Shared.Debug;

public static class PlatformInformation
{
    /// <summary>
    /// The checks run in the order Windows, Linux, then macOS. Any other platform gives Unknown.
    /// </summary>
    public static OperatingSystem DetectOs()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return OperatingSystem.Windows;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return OperatingSystem.Linux;
        }

        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OperatingSystem.MacOS : OperatingSystem.Unknown;
    }

    public static string PrintOs() => RuntimeInformation.OSDescription;
}
