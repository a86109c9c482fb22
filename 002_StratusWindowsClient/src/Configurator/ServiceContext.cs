/*
 * Client for the configurator service's JSON-RPC interface: each public method names a remote
 * method and, where needed, a parameter object, and FetchContract performs the round trip. Every
 * call creates a new connection from the injected factory and starts a JsonRpc over it. It then
 * waits synchronously for the typed reply under a timeout token and disposes the JsonRpc when the
 * call ends. The class keeps no per-call state, so its methods can be used in any order.
 */
using Microsoft.VisualStudio.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using Shared.Utility.Json;
using StreamJsonRpc;
using System;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.Configurator;

internal class ServiceContext
{
    private readonly ITextCommunicationFactory _configuratorCommunicationFactory;

    public ServiceContext(ITextCommunicationFactory configuratorCommunicationFactory)
    {
        _configuratorCommunicationFactory = configuratorCommunicationFactory;
    }

    public ConfigurationResponseContract? SendConfiguration(ConfigurationContract contract)
    {
        return FetchContract<ConfigurationResponseContract>("send-config", contract);
    }

    public GenericContract? RemoveConfig()
    {
        return FetchContract<GenericContract>("remove-config");
    }

    public GenericContract? RequestReload()
    {
        return FetchContract<GenericContract>("request-reload");
    }

    public StoredConfigurationContract? GetConfig()
    {
        return FetchContract<StoredConfigurationContract>("get-config");
    }

    public StatusResponseContract? GetStatus()
    {
        return FetchContract<StatusResponseContract>("get-status", new StatusContract());
    }

    /// <summary>
    /// Uses the same get-status call as GetStatus, differing only in ShowDetails being true.
    /// </summary>
    public StatusResponseContract? GetDetails()
    {
        return FetchContract<StatusResponseContract>("get-status", new StatusContract { ShowDetails = true });
    }

    private T? FetchContract<T>(string method, object? contract = null)
    {
        try
        {
            Log.Info($"Connecting to the service.");
            ITextMessageCommunication communication = _configuratorCommunicationFactory.Create();
            using JsonRpc rpc = JsonRpcFactory.CreateJsonRpc(communication, "ConfiguratorServiceRpc");
            rpc.StartListening();
            Log.Info($"Connection succeeded. Sending {method} request.");

            // remove-config, request-reload and get-config pass no contract, so their requests
            // carry no parameter object.
            Task<T> task = contract == null
                    ? rpc.InvokeWithParameterObjectAsync<T>(method)
                    : rpc.InvokeWithParameterObjectAsync<T>(method, contract);

            using var timeoutCTS = CommunicationHelper.GetTimeoutTokenSource();
            // Blocking on Result wraps both remote faults and a timeout cancellation in an
            // AggregateException, which is handled below. The token only bounds the wait, since
            // the request has already been sent.
            T response = task.WithCancellation(timeoutCTS.Token).Result;

            Log.Info($"Response received.");

            // The guard means the reply is serialized to JSON only when debug logging is on.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"Returned JSON '{response.ToJson()}'");
            }

            return response;
        }
        catch (AggregateException ex)
        {
            Log.Warn($"Unexpected error: '{ex.Message}'");
            // Rethrowing the inner exception lets a type-specific catch, such as the
            // UnauthorizedAccessException one in Configurator.Run, match it.
            throw ex.InnerException ?? ex;
        }
    }
}
