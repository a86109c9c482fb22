using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;

/// <summary>
/// Opens the control channel of one gateway.
/// </summary>
public interface IControlChannelFactory
{
    /// <summary>
    /// Throws IOException when the channel cannot be opened.
    /// </summary>
    IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);

    /// <summary>
    /// Releases what the last created client used; called before that client is disposed.
    /// </summary>
    void CleanUp();
}
