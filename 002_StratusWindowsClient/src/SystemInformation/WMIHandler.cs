using System.Management;
using Shared.Debug;

namespace Stratus.WindowsClient.SystemInformation;

/// <summary>
/// Reads one property of a WMI class (Windows Management Instrumentation).
/// </summary>
public static class WMIHandler
{
    /// <summary>
    /// The property of the first instance of the class, or null when WMI has none.
    /// </summary>
    public static string GetWMIInfo(string className, string propertyName)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {className}");
            return searcher.Get().Cast<ManagementBaseObject>().Select(instance => instance[propertyName]?.ToString()).FirstOrDefault();
        }
        catch (Exception e) when (e is ManagementException or PlatformNotSupportedException)
        {
            Log.Warn($"WMI has no {className}.{propertyName}: {e.Message}");
            return null;
        }
    }
}
