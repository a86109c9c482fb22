/*
 * Handles the JSON-RPC "update" call: the whole request is deserialized into one UpdateContract,
 * logged as JSON, and its Path goes to the injected installer, whose bool result is returned to
 * the caller.
 */
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;
using Stratus.WindowsClient.Updater.Contracts;

namespace Stratus.WindowsClient.Updater.Service;

public class ClientJsonRpcService
{
    private readonly IInstaller _installer;

    public ClientJsonRpcService(IInstaller installer)
    {
        _installer = installer;
    }

    [JsonRpcMethod("update", UseSingleObjectParameterDeserialization = true)]
    public bool update(UpdateContract updateContract)
    {
        Log.Debug("Received update request with contract: '" + Serializer.ToJson(updateContract) + "'");
        return _installer.RunFromPath(updateContract.Path);
    }
}
