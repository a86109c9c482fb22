/*
 * Defines the contract for network-watching logic: three events plus Initialize, Process and
 * ResetTimeout, each with an empty default body that implementers may leave out.
 */
#nullable enable
using Shared.Base.Types;
namespace Shared.Client.Logic.Components.DeviceNetwork
{
    public interface IDeviceNetworkLogic
    {
        event Suspend OnSuspend;

        event Resume OnResume;

        event IpAddressChange OnIpAddressChange;

        void Initialize()
        {
        }

        void Process(Time currentTime)
        {
        }

        void ResetTimeout(int? addSeconds = null)
        {
        }
    }
}
