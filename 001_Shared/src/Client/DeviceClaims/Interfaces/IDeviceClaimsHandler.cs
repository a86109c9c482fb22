using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Keeps the device claims of a session up to date with what the Controller asks for.
/// </summary>
public interface IDeviceClaimsHandler
{
    DeviceClaimsToken DeviceClaimsToken { get; }

    /// <summary>
    /// Collects the claims anew, answering the on-demand claims and running the device scripts,
    /// downloaded with downloadFunction where missing.
    /// </summary>
    void StartDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
                                 Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);

    void CleanUp();
}
