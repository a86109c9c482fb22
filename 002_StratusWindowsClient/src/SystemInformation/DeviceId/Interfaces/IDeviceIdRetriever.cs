using Optional;

namespace Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

public interface IDeviceIdRetriever
{
    /// <summary>
    /// The device's ID, or None when this source has none.
    /// </summary>
    Option<string> RetrieveDeviceId();
}
