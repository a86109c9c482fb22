/*
 * A do-nothing version that declares the events, never raises them and uses the interface's empty
 * methods.
 */
#nullable enable
namespace Shared.Client.Logic.Components.DeviceNetwork
{
    public class NullDeviceNetworkLogic : IDeviceNetworkLogic
    {
        public event Suspend? OnSuspend;
        public event Resume? OnResume;
        public event IpAddressChange? OnIpAddressChange;
    }
}
