using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces;

/// <summary>
/// Creates the server that a service accepts its clients on.
/// </summary>
public interface IServiceServerCommunicationFactory
{
    ICommunicationServer Create(string workingDirectory = null, bool start = true);
}
