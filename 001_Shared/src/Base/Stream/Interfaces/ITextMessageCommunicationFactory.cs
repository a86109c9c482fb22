namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Opens the text message channels that carry the gateways' control channels.
/// </summary>
public interface ITextMessageCommunicationFactory
{
}
