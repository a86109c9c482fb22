namespace Shared.Vpn;

/// <summary>
/// A device that carries the traffic of the deployed sites to their gateways.
/// </summary>
public interface IVpnDevice
{
}
