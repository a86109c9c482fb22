namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// Whether the JSON-RPC connection of a control channel is still up.
/// </summary>
public enum Connection
{
    Connected,
    Disconnected
}
