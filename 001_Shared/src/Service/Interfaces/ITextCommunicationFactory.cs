using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces;

/// <summary>
/// Opens a new connection to a fixed peer.
/// </summary>
public interface ITextCommunicationFactory
{
    ITextMessageCommunication Create();
}
