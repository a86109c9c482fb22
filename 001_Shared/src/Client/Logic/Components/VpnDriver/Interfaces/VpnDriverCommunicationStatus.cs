namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// Whether the connection to the VPN driver is up.
/// </summary>
public enum VpnDriverCommunicationStatus
{
    Connected,
    Disconnected
}
