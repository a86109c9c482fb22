/*
 * Maps the configurator's JSON-RPC method names onto a service. Reads go to ConfigureParser
 * (get-config) or ServiceConfigHandler (get-status). Writes go through ConfigureParser and are
 * followed by a reload of ServiceConfigHandler, so that the service runs with what was stored.
 * Subclasses can set IgnoreAuthenticationParameters, which is passed to every Apply, and can
 * override Logout, which runs before a configuration is removed.
 */
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using StreamJsonRpc;

namespace Shared.Service.Configurator;

/// <summary>
/// The configurator's JSON-RPC methods on a service: get-status, get-config, send-config,
/// remove-config and request-reload.
/// </summary>
public class ConfiguratorJsonRpcService(ConfigureParser configureParser, ServiceConfigHandler serviceConfigHandler)
{
    /// <summary>
    /// Credentials and certificates sent by the configurator are left alone.
    /// </summary>
    protected bool IgnoreAuthenticationParameters { get; set; }

    [JsonRpcMethod("get-status", UseSingleObjectParameterDeserialization = true)]
    public StatusResponseContract GetStatus(StatusContract contract)
    {
        Log.Info("Received request for the status.");
        // A missing parameter object counts as a request without details.
        return serviceConfigHandler.GetStatus(contract?.ShowDetails ?? false);
    }

    [JsonRpcMethod("get-config")]
    public StoredConfigurationContract GetConfig()
    {
        Log.Info("Received request for the configuration.");
        return configureParser.GetStoredConfiguration();
    }

    [JsonRpcMethod("send-config", UseSingleObjectParameterDeserialization = true)]
    public ConfigurationResponseContract SendConfig(ConfigurationContract contract)
    {
        Log.Info("Received a new configuration.");
        // A missing contract is replaced by an empty one, which yields a response with no results.
        var response = configureParser.Apply(contract ?? new ConfigurationContract(), IgnoreAuthenticationParameters);
        // The reload runs only if at least one setting was applied; an empty or fully failed
        // request leaves the running service untouched.
        if (response.Results.Exists(result => result.Success))
        {
            serviceConfigHandler.Reload();
        }

        return response;
    }

    [JsonRpcMethod("remove-config")]
    public GenericContract RemoveConfig()
    {
        Log.Info("Received request to remove the configuration.");
        // The logout happens while the old configuration still exists, before it is wiped and the
        // service reloads.
        Logout();
        configureParser.RemoveConfiguration();
        serviceConfigHandler.Reload();
        return new GenericContract { Success = true, Message = "The configuration was removed." };
    }

    [JsonRpcMethod("request-reload")]
    public GenericContract RequestReload()
    {
        Log.Info("Received request to reload.");
        serviceConfigHandler.Reload();
        return new GenericContract { Success = true };
    }

    /// <summary>
    /// Virtual so that a service can log out differently or not at all.
    /// </summary>
    protected virtual void Logout() => serviceConfigHandler.Logout();
}
