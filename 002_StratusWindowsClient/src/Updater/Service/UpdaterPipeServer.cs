/*
 * Exposes the installer to clients over a named pipe: each opened connection gets a JSON-RPC
 * endpoint backed by ClientJsonRpcService. The server is created unstarted, so the connection
 * handler is attached before Start lets clients in.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.Rpc.Factory;
using Stratus.WindowsClient.WindowsUtils.Pipe;

namespace Stratus.WindowsClient.Updater.Service;

public class UpdaterPipeServer : IDisposable
{
    private readonly IInstaller _installer;
    private readonly object _lock = new();
    private readonly ICommunicationServer _pipeServer;

    private StreamJsonRpc.JsonRpc? _jsonRpc;

    public UpdaterPipeServer(IInstaller installer, string pipeName, string debugName)
    {
        _installer = installer;
        _pipeServer = new PipeServerFactory(pipeName, PipeServerFactory.UserAccessRule, debugName).Create(start: false);
        _pipeServer.OnConnectionOpen += PipeServerOnConnectionOpen;
    }

    public void Start()
    {
        _pipeServer.Start();
    }

    private void PipeServerOnConnectionOpen(ICommunication communication)
    {
        var textMessageChannel = new TextLineStreamToMessageCommunication(communication);
        // Each connection builds its own endpoint, and the field holds the one from the most
        // recent connection.
        _jsonRpc = JsonRpcFactory.CreateJsonRpc(textMessageChannel, "UpdaterServerRpc",
            new ClientJsonRpcService(_installer));

        _jsonRpc.StartListening();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _pipeServer.Dispose();

            _jsonRpc?.Dispose();
            _jsonRpc = null;
        }
    }
}
