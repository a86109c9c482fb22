/*
 * Runs one JSON-RPC endpoint per client connection of a service. Start creates the communication
 * server and subscribes to its connection events. Each new connection gets a fresh target from the
 * service factory and a JsonRpc that reads text lines. Open JsonRpc objects are kept in a locked
 * list until they disconnect, so that Dispose can close the server and then dispose whatever
 * connections remain.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Service;

/// <summary>
/// Serves JSON-RPC to the clients of a service (the configurator, a credential provider): each
/// connection gets its own target from the factory.
/// </summary>
public class ServiceListener(IServiceServerCommunicationFactory communicationServerFactory, IJsonRpcServiceOnConnectionFactory serviceFactory,
                             string workingDirectory = null) : IDisposable
{
    /// <summary>
    /// Connections open and close on other threads, so every access to this list takes its lock.
    /// </summary>
    private readonly List<JsonRpc> _connections = new();
    private ICommunicationServer _server;

    public void Start()
    {
        _server = communicationServerFactory.Create(workingDirectory, false);
        _server.OnConnectionOpen += HandleConnectionOpen;
        _server.Start();
    }

    public void Dispose()
    {
        _server?.Dispose();
        lock (_connections)
        {
            // Iterates a copy, because disposing a connection can raise Disconnected, whose
            // handler removes from this same list on the same thread while the lock is already
            // held.
            foreach (var connection in _connections.ToArray())
            {
                connection.Dispose();
            }

            _connections.Clear();
        }
    }

    private void HandleConnectionOpen(ICommunication communication)
    {
        Log.Debug("Service connection opened.");
        // A new target object per connection, so connections do not share its state.
        var rpc = JsonRpcFactory.CreateJsonRpc(new TextLineStreamToMessageCommunication(communication), "ServiceListener", serviceFactory.CreateService());
        lock (_connections)
        {
            _connections.Add(rpc);
        }

        rpc.Disconnected += (_, _) =>
        {
            lock (_connections)
            {
                _connections.Remove(rpc);
            }
        };
        // Listening starts only after the Disconnected handler is attached, so even an immediate
        // disconnect removes the connection from the list.
        rpc.StartListening();
    }
}
