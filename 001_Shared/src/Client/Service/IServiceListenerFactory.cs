/*
 * Creates the listener that the client service runs.
 */
namespace Shared.Client.Service;

public interface IServiceListenerFactory
{
    IServiceListener CreateServiceListener();
}
