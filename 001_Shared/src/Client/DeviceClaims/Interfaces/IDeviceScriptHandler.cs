using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Keeps the device scripts the Controller names on disk and runs them.
/// </summary>
public interface IDeviceScriptHandler
{
    /// <summary>
    /// The scripts to download, by name and path; those already present and valid are given out.
    /// </summary>
    Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist);

    Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask);

    Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout);

    /// <summary>
    /// Releases what the scripts run left held.
    /// </summary>
    void CleanUp()
    {
    }
}
