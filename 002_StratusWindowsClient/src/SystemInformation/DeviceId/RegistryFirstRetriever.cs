using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

/// <summary>
/// Tries the registry device ID first, then the WMI product UUID, then MachineGuid, and returns the
/// first Some.
/// </summary>
public class RegistryFirstRetriever : IDeviceIdRetriever
{
    private readonly IDeviceIdRetriever _retriever = new RegistryDeviceIdRetriever();
    private readonly IDeviceIdRetriever _retriever2 = new WmicDeviceIdRetriever();
    private readonly IDeviceIdRetriever _retriever3 = new MachineGuidRetriever();

    public RegistryFirstRetriever()
    {            
    }
        
    /// <inheritdoc/>
    public Option<string> RetrieveDeviceId()
    {                      
        // Else with a method group is lazy, so a later source is queried only when every earlier
        // one returned None.
        return _retriever.RetrieveDeviceId()
            .Else(_retriever2.RetrieveDeviceId)
            .Else(_retriever3.RetrieveDeviceId);
    }
}
