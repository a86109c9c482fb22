/*
 * Caches the trimmed product UUID from WMI in a field, so later calls skip the query once a
 * non-empty value has been read.
 */
using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

/// <summary>
/// Retrieves the DeviceId from the WMI Win32_ComputerSystemProduct UUID
/// </summary>
public class WmicDeviceIdRetriever: IDeviceIdRetriever
{
    private string _deviceId;

    /// <inheritdoc/>
    public Option<string> RetrieveDeviceId()
    {
        // A null or empty cache starts a new query, so a failed read is tried again on every call.
        if (string.IsNullOrEmpty(_deviceId))
        {
            _deviceId = WMIHandler.GetWMIInfo("Win32_ComputerSystemProduct", "uuid")?.Trim();
        }

        // An all-F UUID is treated the same as no value and returns none.
        return string.IsNullOrEmpty(_deviceId) || _deviceId == "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF" ? Option.None<string>() : Option.Some(_deviceId);
    }
}
