namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Opens the text message channels that carry the gateways' control channels.
/// </summary>
public interface ITextMessageCommunicationFactory
{
    /// <summary>
    /// A channel to the gateway the VPN connection of the site is up with.
    /// </summary>
    ITextMessageCommunication Create(string siteId);
}
