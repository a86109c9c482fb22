/*
 * Resolves a device ID by trying three retrievers in a fixed order: the registry key, then the WMI
 * product UUID, then the registry MachineGuid. The first one that yields a value wins, and the
 * later ones are not queried.
 */
using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

public class RegistryFirstRetriever : IDeviceIdRetriever
{
    private readonly IDeviceIdRetriever _registryRetriever = new RegistryDeviceIdRetriever();
    private readonly IDeviceIdRetriever _wmiRetriever = new WmicDeviceIdRetriever();
    private readonly IDeviceIdRetriever _machineGuidRetriever = new MachineGuidRetriever();

    public RegistryFirstRetriever()
    {            
    }
        
    /// <inheritdoc/>
    public Option<string> RetrieveDeviceId()
    {                      
        // Each Else runs its retriever only when the previous result is none, so if all three come
        // back empty the result is none.
        return _registryRetriever.RetrieveDeviceId()
            .Else(_wmiRetriever.RetrieveDeviceId)
            .Else(_machineGuidRetriever.RetrieveDeviceId);
    }
}
