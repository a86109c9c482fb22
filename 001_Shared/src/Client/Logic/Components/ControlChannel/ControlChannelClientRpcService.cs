/*
 * Exposes the methods the gateway can call on the client over JSON-RPC and forwards each call to
 * an IControlChannelRemedyEvents receiver as a client-side type. Most handlers receive the single
 * parameter object as a JsonNode and convert it with ConvertToContract, which turns a null result
 * into JSON-RPC error -32600. They then map the contract fields into remedy, token or session
 * objects. remedy-actions-one-of unpacks several actions that share one group id and display name,
 * while the standalone remedy methods pass a null group. send-logs turns receiver failures into
 * RemoteInvocationException so the gateway receives an error response.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelClientRpcService
{
    private readonly IControlChannelRemedyEvents _receiver;

    public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
    {
        _receiver = receiver;
    }

    /// <summary>
    /// UseSingleObjectParameterDeserialization hands the whole params object to this method as one
    /// JsonNode instead of binding its fields to separate parameters.
    /// </summary>
    [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
    public void RemedyActionsOneOf(JsonNode node)
    {
        var contract = ConvertToContract<OneOfContract>(node);
        Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions.Count}");
        // Actions are delivered to the receiver one at a time in order, and an action whose Type
        // matches no case is skipped without a log line.
        foreach (var remedyContract in contract.Actions)
        {
            switch (remedyContract.Type)
            {
                case "display-message":
                    _receiver.HandleDisplayMessage(
                        new RemedyDisplayMessage(
                            remedyContract.Message,
                            remedyContract.ActionIdentifier,
                            contract.GroupId));
                    break;

                // The provider id is converted with the Guid constructor, so a malformed id throws
                // and the remaining actions in the group are not delivered.
                case "otp-authentication":
                    _receiver.HandleOtp(
                        new RemedyOtp(
                            remedyContract.Message,
                            new RemedyProperties(remedyContract.ClaimSuffix,
                                new Guid(remedyContract.ProviderId),
                                contract.DisplayName),
                            remedyContract.ActionIdentifier,
                            contract.GroupId));
                    break;

                case "password-authentication":
                    _receiver.HandleEnterPassword(
                        new RemedyEnterPassword(
                            remedyContract.Message,
                            new RemedyProperties(remedyContract.ClaimSuffix,
                                remedyContract.ProviderId,
                                contract.DisplayName),
                            remedyContract.ActionIdentifier,
                            contract.GroupId));
                    break;

                case "reason":
                    _receiver.HandleReason(
                        new RemedyReason(
                            remedyContract.Message,
                            new RemedyProperties(remedyContract.ClaimSuffix,
                                Guid.Empty,
                                contract.DisplayName),
                            remedyContract.ActionIdentifier,
                            contract.GroupId));
                    break;
            }
        }
    }

    [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
    public void DisplayMessage(JsonNode node)
    {
        var contract = ConvertToContract<DisplayMessageContract>(node);
        Log.Debug($"Display Message '{contract.Message}'");
        _receiver.HandleDisplayMessage(
            new RemedyDisplayMessage(
                contract.Message,
                contract.ActionIdentifier,
                null));
    }

    [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
    public void OtpAuthentication(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Otp '{contract.ProviderId}'");
        _receiver.HandleOtp(
            new RemedyOtp(
                contract.Message,
                new RemedyProperties(contract.ClaimSuffix,
                    new Guid(contract.ProviderId),
                    ParseRemedyName(contract)),
                contract.ActionIdentifier,
                null));
    }

    [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
    public void PasswordAuthentication(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On EnterPassword '{contract.Message}'");
        _receiver.HandleEnterPassword(
            new RemedyEnterPassword(
                contract.Message,
                new RemedyProperties(contract.ClaimSuffix,
                    contract.ProviderId,
                    ParseRemedyName(contract)),
                contract.ActionIdentifier,
                null));
    }

    [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
    public void Reason(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Reason '{contract.Message}'");
        _receiver.HandleReason(
            new RemedyReason(
                contract.Message,
                new RemedyProperties(contract.ClaimSuffix,
                    Guid.Empty,
                    ParseRemedyName(contract)),
                contract.ActionIdentifier,
                null));
    }

    [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
    public void TokenRenewalNotification(JsonNode node)
    {
        var contract = ConvertToContract<TokenRenewalNotificationContract>(node);
        Log.Debug($"On Token renewal notification '{contract.Id}'");
        _receiver.HandleTokenRenewal(
            new TokenRenewal(contract.Id, contract.TimeLeft));
    }

    [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
    public void TokenRevocation(JsonNode node)
    {
        var contract = ConvertToContract<TokenRevocationContract>(node);
        Log.Debug($"On Token revocation notification '{contract.Id}'");
        _receiver.HandleTokenRevocation(
            new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
    }

    [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
    public void SessionRemoved(JsonNode node)
    {
        var contract = ConvertToContract<SessionRemovedContract>(node);
        Log.Debug($"On Session removed notification '{contract.Reason}'");
        _receiver.HandleSessionRemoved(
            new SessionRemoved(contract.Reason));
    }

    /// <summary>
    /// Without single-object deserialization, StreamJsonRpc binds this parameter by name ("apps")
    /// or by position, as usual, and an empty dictionary is forwarded as is.
    /// </summary>
    [JsonRpcMethod("app-update")]
    public void AppUpdate(Dictionary<string, AppContract> apps)
    {
        // The dictionary is serialized only when debug logging is on, so the cost is paid only
        // when the text is written.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"On Apps Update notification '{Serializer.ToJson(apps)}'");
        }
        _receiver.HandleAppUpdate(new AppsContract
        {
            Apps = apps
        });
    }

    [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
    public void SendLogs(JsonNode node)
    {
        if (Log.IsDebugEnabled)
        {
            // The raw node is logged before conversion, so a payload that fails to convert is
            // still visible in the debug log.
            Log.Debug($"On Send Logs notification '{Serializer.ToJson(node)}'");
        }

        var contract = ConvertToContract<SendLogsContract>(node);
        try
        {
            _receiver.HandleSendLogs(contract.Id, contract.Hostname);
        }
        catch (NotImplementedException)
        {
            throw new RemoteInvocationException("Log collection is not supported on this Client.", -33000, null);
        }
        catch (Exception e)
        {
            Log.Error($"Failed to collect logs. " + e);
            throw new RemoteInvocationException("Failed to collect logs. " + e.Message, -32000, null);
        }
    }

    private static string ParseRemedyName(RemedyContract contract)
    {
        // Name wins unless it is null or empty; for example Name "" with DisplayName "Corp" gives
        // "Corp".
        return string.IsNullOrEmpty(contract.Name)
            ? contract.DisplayName
            : contract.Name;
    }

    private static T ConvertToContract<T>(JsonNode node)
    {
        // A JSON null deserializes to null and is rejected below; other deserialization errors
        // propagate from the serializer unchanged.
        var contract = JsonSerializer.Deserialize<T>(node);
        if (contract is not null)
        {
            return contract;
        }

        Log.Warn("Failed to convert control channel contract.");
        throw new RemoteInvocationException("Invalid request", -32600, null);
    }
}
