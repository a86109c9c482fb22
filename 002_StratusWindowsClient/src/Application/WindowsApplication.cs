using Shared.Debug;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.Application;

public static class WindowsApplication
{
    /// <summary>
    /// A client needs the device ID that its device claims carry; 0 when it is found, -1 otherwise.
    /// </summary>
    public static int CheckRegularApplicationRequirements(IDeviceIdRetriever deviceIdRetriever)
    {
        if (deviceIdRetriever.RetrieveDeviceId().HasValue)
        {
            return 0;
        }

        Log.Error("No device ID could be read; the client cannot start.");
        return -1;
    }
}
