/*
 * Sends login, token-update and unreachable-sites requests to the gateway over a StreamJsonRpc
 * connection and reports each outcome through a request handler rather than a returned task. Each
 * Begin/Send method puts the API version on a contract and invokes the remote method with a
 * timeout token. A continuation on the default scheduler then turns the finished task into an
 * AsyncRequestResult that holds either the boolean result or a mapped exception. The token ids
 * remembered from the latest login or update are attached to token-related exceptions. A
 * disconnect, whether raised by the rpc or forced by Dispose, sets Connection to Disconnected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelClient : IControlChannelClient, IDisposable
{
    private readonly JsonRpc _rpc;

    private readonly int _apiVersion;

    private readonly string _debugName;

    /// <summary>
    /// Id of the claims token from the last login or the last update that carried a claims token;
    /// it is passed into the claims-token exceptions built from gateway error codes.
    /// </summary>
    private string _claimsTokenId;

    /// <summary>
    /// Entitlement token id kept the same way; login resets it to null when no entitlement token is
    /// given, while an update without one keeps the old id.
    /// </summary>
    private string _entitlementTokenId;

    public ControlChannelClient(
        JsonRpc rpc,
        int apiVersion,
        string debugName)
    {
        // The state starts as Connected and is only ever changed to Disconnected, by
        // HandleDisconnect; nothing here sets it back.
        Connection = Interfaces.Connection.Connected;
        _apiVersion = apiVersion;
        _debugName = debugName;
        _rpc = rpc;
        _rpc.Disconnected += HandleDisconnect;
    }

    public Interfaces.Connection Connection { get; private set; }

    public void Dispose()
    {
        // Unsubscribing before disposing keeps any Disconnected event raised during disposal away
        // from the handler, and the direct call with null args then marks the client disconnected,
        // logging only the generic line.
        _rpc.Disconnected -= HandleDisconnect;
        _rpc.Dispose();
        HandleDisconnect(null, null);
    }

    public IControlChannelRequestHandler BeginLogin(
        ClaimsToken claimsToken,
        DeviceClaimsToken deviceClaimsToken,
        EntitlementToken entitlementToken)
    {
        Log.Info(_debugName.CreateCallerLog($"Begin login request with '{claimsToken.Info.TokenId}'."));

        // The claims token is required here because its Info is dereferenced, while the
        // entitlement token is optional.
        _claimsTokenId = claimsToken.Info.TokenId;
        _entitlementTokenId = entitlementToken?.TokenInfo.TokenId;

        var handler = new ControlChannelRequestHandler(_debugName);

        var task = RequestWithTaskAsync<bool, AuthTokenContract>(
            method: "login",
            data: new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            });

        // With TaskContinuationOptions.None the continuation runs whether the task succeeded,
        // faulted or was canceled, so every outcome reaches the handler; the handler is returned
        // at once and completes later.
        task.ContinueWith(
            _ => ContinueTaskResult(task, handler.CreateRequest(), "Login"),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);

        return handler;
    }

    public IControlChannelRequestHandler BeginUpdateTokens(
        ClaimsToken claimsToken,
        DeviceClaimsToken deviceClaimsToken,
        EntitlementToken entitlementToken)
    {
        Log.Debug(_debugName.CreateCallerLog("Begin update-tokens request."));

        // Each of the three tokens may be null; a null one is sent as a null field and leaves the
        // remembered id unchanged.
        if (claimsToken != null)
        {
            _claimsTokenId = claimsToken.Info.TokenId;
        }

        if (entitlementToken != null)
        {
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
        }

        var handler = new ControlChannelRequestHandler(_debugName);

        var task = RequestWithTaskAsync<bool, AuthTokenContract>(
            method: "update-tokens",
            data: new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            });

        task.ContinueWith(
            _ => ContinueTaskResult(task, handler.CreateRequest(), "UpdateTokens"),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);

        return handler;
    }

    public IControlChannelRequestHandler SendUnreachableSites(IEnumerable<string> siteNames)
    {
        Log.Debug(_debugName.CreateCallerLog("Begin send unreachable sites request."));

        // The enumerable is stored as given and is enumerated only when the contract is serialized
        // for the call.
        var unreachableSitesNotification = new UnreachableSitesContract
        {
            Sites = siteNames
        };
        var handler = new ControlChannelRequestHandler(_debugName);

        var task = RequestWithTaskAsync<bool, UnreachableSitesContract>(
            method: "unreachable-sites",
            data: unreachableSitesNotification);

        task.ContinueWith(
            _ => ContinueTaskResult(task, handler.CreateRequest(), "UnreachableSites"),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);

        return handler;
    }

    /// <summary>
    /// Faulted is checked before canceled, and requesterName is passed to the callback unchanged; a
    /// failed outcome always carries default(T), which is false for the bool requests.
    /// </summary>
    private void ContinueTaskResult<T>(Task<T> task, Action<AsyncRequestResult<T>, string> callback, string requesterName)
    {
        if (task.IsFaulted)
        {
            // The inner exception is preferred, so the gateway's RpcException or
            // RemoteInvocationException gets mapped and not the AggregateException wrapper. Any
            // other type maps to a failed operation.
            var exception = task.Exception.InnerException ?? task.Exception;
            callback.Invoke(new AsyncRequestResult<T>(result: default(T), error: ConvertFromErrorCode(exception)), requesterName);
        }
        else if (task.IsCanceled)
        {
            // A canceled task, such as one stopped by the timeout token, is reported the same way
            // as a lost connection, as an IOException.
            callback.Invoke(new AsyncRequestResult<T>(result: default(T), error: new IOException()), requesterName);
        }
        else
        {
            callback.Invoke(new AsyncRequestResult<T>(result: task.Result, error: null), requesterName);
        }
    }

    private Task<T> RequestWithTaskAsync<T, TD>(
        string method,
        TD data)
        where TD : IGatewayContract
    {
        // The contract object passed in is changed in place, so every request carries this
        // client's API version.
        data.Version = _apiVersion;

        try
        {
            // The source is disposed only once the request ends, so its timer can cancel a request
            // the gateway does not answer. The catches below only see exceptions thrown
            // synchronously, and later failures arrive through the returned task.
            var cancellationTokenSource = CommunicationHelper.GetTimeoutTokenSource();
            var task = _rpc.InvokeWithParameterObjectAsync<T>(method, data, cancellationTokenSource.Token);
            task.ContinueWith(_ => cancellationTokenSource.Dispose(), TaskScheduler.Default);
            return task;
        }
        catch (RpcException e)
        {
            // Only synchronous failures are mapped here, so the Begin and Send methods can throw
            // directly instead of reporting through the handler.
            throw ConvertFromErrorCode(e);
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
        {
            // exceptions which are thrown when the rpc connection is lost,
            // we want to catch them and throw IOException
            throw new IOException(e.Message);
        }
    }

    /// <summary>
    /// The numeric values 0 to 9 come from declaration order and are compared with the gateway's
    /// error codes by a plain cast, so reordering the members changes the mapping.
    /// </summary>
    private enum ControlChannelErrorCodes
    {
        NoSession,
        ServerError,
        InvalidMessage,
        ClaimsTokenInvalid,
        EntitlementTokenInvalid,
        ClaimsTokenExpired,
        EntitlementTokenExpired,
        EntitlementTokenRevoked,
        ClaimsTokenRevoked,
        UntrustedClaimsTokenInvalid
    }

    private Exception ConvertFromErrorCode(Exception e)
    {
        switch (e)
        {
            case RpcException rpcException:
                // Any integer code is cast without checks; a code outside 0 to 9, for example
                // -32000, falls through to the default branch of the overload below.
                return ConvertFromErrorCode((ControlChannelErrorCodes)rpcException.RpcError.Code, rpcException);
            case RemoteInvocationException remoteInvocationException:
                return ConvertFromErrorCode((ControlChannelErrorCodes)(remoteInvocationException.ErrorCode), remoteInvocationException);
            // A lost connection gives an IOException, as a timeout does in ContinueTaskResult.
            case ConnectionLostException:
                return new IOException();
            default:
                return new OperationFailedException(_debugName.CreateCallerLog("Request failed. " + e.Message + "."), e);
        }
    }

    /// <summary>
    /// Expired and revoked claims tokens both ask for a new claims token, and all three entitlement
    /// failures ask for a new entitlement token; only an invalid claims token gets its own
    /// exception type.
    /// </summary>
    private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
    {
        switch (code)
        {
            case ControlChannelErrorCodes.NoSession:
                return new SessionNotFoundException();
            case ControlChannelErrorCodes.ClaimsTokenInvalid:
                return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);
            case ControlChannelErrorCodes.ClaimsTokenExpired:
            case ControlChannelErrorCodes.ClaimsTokenRevoked:
                return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);
            case ControlChannelErrorCodes.EntitlementTokenInvalid:
            case ControlChannelErrorCodes.EntitlementTokenExpired:
            case ControlChannelErrorCodes.EntitlementTokenRevoked:
                return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);
            case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                Log.Warn(_debugName.CreateCallerLog("Gateway did not accept the device claims."));
                return new InvalidDeviceClaimsException(code.ToString(), e);
            case ControlChannelErrorCodes.ServerError:
                return new OperationFailedException(_debugName.CreateCallerLog("Internal Server Error on gateway. " + e.Message + "."), e);
            default:
                return new OperationFailedException(_debugName.CreateCallerLog("Something is not right. " + e.Message + "."), e);
        }
    }

    private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
    {
        Log.Debug(_debugName.CreateCallerLog("Control channel is disconnected."));
        if (args != null)
        {
            var logMessage = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
            // Stream errors are logged at debug level and every other reason at warn.
            if (args.Reason == DisconnectedReason.StreamError)
            {
                Log.Debug(logMessage);
            }
            else
            {
                Log.Warn(logMessage);
            }
        }
        Connection = Interfaces.Connection.Disconnected;
    }
}
