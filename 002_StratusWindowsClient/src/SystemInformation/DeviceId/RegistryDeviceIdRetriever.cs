using System;
using Microsoft.Win32;
using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

/// <summary>
/// Attempts to retrieve the Device ID from the registry key: 'Software\EvsaTix\Lite'.
/// The value is only returned if it is a valid GUID.
/// </summary>
public class RegistryDeviceIdRetriever: IDeviceIdRetriever
{
    private const string DeviceIdRegistryKey = "deviceId";
    
    /// <inheritdoc/>
    public Option<string> RetrieveDeviceId()
    {
        string deviceId = string.Empty;

        // The verbatim string keeps both backslashes, so the path holds doubled separators as
        // written.
        RegistryManager registryManager = new(RegistryHive.LocalMachine, RegistryView.Default, @"Software\\EvsaTix\\Lite");
        var retrievedDeviceId = registryManager.ReadString(DeviceIdRegistryKey);
        
        // Validate read value
        if (string.IsNullOrEmpty(retrievedDeviceId))
        {
            return Option.None<string>();
        }

        // A value that does not parse as a GUID leaves deviceId empty and yields None. A parsed
        // value is returned in the lowercase hyphenated "D" form, so the casing and braces of the
        // stored text are normalised.
        if (Guid.TryParse(retrievedDeviceId, out Guid guidDeviceId))
        {
            deviceId = guidDeviceId.ToString();
        }

        return string.IsNullOrEmpty(deviceId) ? Option.None<string>() : Option.Some(deviceId);
    }
}
