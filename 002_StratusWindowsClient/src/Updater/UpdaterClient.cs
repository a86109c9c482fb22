using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using StreamJsonRpc;
using Stratus.WindowsClient.Updater.Contracts;
using Stratus.WindowsClient.WindowsUtils.Pipe;

namespace Stratus.WindowsClient.Updater;

/// <summary>
/// The user session's side of the updater pipe: asks the update service to install a downloaded installer.
/// </summary>
public class UpdaterClient : IDisposable
{
    private const string PipeName = "evsatix.updater.service";
    private const int ConnectionTimeout = 5; // seconds

    private JsonRpc? _jsonRpc;

    /// <summary>
    /// Throws when the service's pipe cannot be reached.
    /// </summary>
    public void Start()
    {
        _jsonRpc = JsonRpcFactory.CreateJsonRpc(new PipeClientFactory(PipeName, ConnectionTimeout).Create(), "UpdaterClientRpc");
        _jsonRpc.StartListening();
    }

    public bool TryUpdate(string path)
    {
        using var cts = CommunicationHelper.GetTimeoutTokenSource(null);
        return _jsonRpc!.InvokeWithParameterObjectAsync<bool>("update", new UpdateContract { Path = path }, cts.Token).Result;
    }

    public void Dispose()
    {
        _jsonRpc?.Dispose();
    }
}
