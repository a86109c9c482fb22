using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// Carries the control channel messages of every site between the client and the gateways.
/// </summary>
public interface IVpnDriverControlChannelCommunication
{
    event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

    /// <summary>
    /// The control channel of the site could not be served.
    /// </summary>
    event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    event ConnectionChangedDelegate OnConnectionChanged;

    void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
}
