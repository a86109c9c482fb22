using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Gives the current device claims and tells when they change.
/// </summary>
public interface IDeviceClaimsTokenConsumer
{
    event Action<DeviceClaimsToken> DeviceClaimsUpdated;

    DeviceClaimsToken DeviceClaimsToken { get; }
}
