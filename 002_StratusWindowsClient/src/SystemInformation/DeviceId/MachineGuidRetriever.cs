using Microsoft.Win32;
using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

/// <summary>
/// MachineGuid is a embedded unique identifier in the user's Windows-Machine, read from the 64-bit registry view.
/// </summary>
public class MachineGuidRetriever: IDeviceIdRetriever
{
    /// <summary>
    /// Cached after the first non-empty read, so later calls skip the registry. An empty or missing
    /// value is read again on every call.
    /// </summary>
    private string _deviceId;
    
    /// <inheritdoc/>
    public Option<string> RetrieveDeviceId()
    {
        if (string.IsNullOrEmpty(_deviceId))
        {
            // The 64-bit view is forced so a 32-bit process reads the same value as a 64-bit one
            // instead of the redirected node.
            _deviceId = RegistryManager.ReadRegValue(RegistryQueries.RegistryMachineGuid, RegistryView.Registry64);
        }

        return string.IsNullOrEmpty(_deviceId) ? Option.None<string>() : Option.Some(_deviceId);
    }
}
