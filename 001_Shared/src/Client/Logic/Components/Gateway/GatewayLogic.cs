/*
 * Drives the connection to one gateway over a token-authenticated control channel. The owner calls
 * Process repeatedly with the current time, and each pass the retry timer lets through creates the
 * channel client if needed, then logs in, then pushes token updates. Progress lives in
 * _tokenAction together with one pending request handler per request kind, which is polled across
 * passes until its result is collected. Token provider and device-claims events come in through
 * NewTokenArrived, which marks an update as needed and drops any update request in flight. Gateway
 * rejections arrive as exceptions that Process maps to token refreshes, a forced re-login or a
 * permanent stop of the retry timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway
{
    public class GatewayLogic : IGatewayLogic
    {
        /// <summary>
        /// The next step ProcessApis takes on a connected channel; a login also carries all current
        /// tokens, so a pending Login is never turned into Update.
        /// </summary>
        private enum TokenActions
        {
            Nothing,
            Login,
            Update
        }

        // Injected members for communication
        private IControlChannelClient _controlChannelClient;

        /// <summary>
        /// Pending requests, polled across passes until ResultCollected; a handler is set to null
        /// once its result is read or when it must be begun again.
        /// </summary>
        private IControlChannelRequestHandler _loginRequestHandler;
        private IControlChannelRequestHandler _updateTokensRequestHandler;
        /// <summary>
        /// True while a requested claims token refresh has not arrived; it holds back the login
        /// step in ProcessApis until HandleClaimsTokenUpdated clears it.
        /// </summary>
        private bool _waitingClaimsTokenUpdate;
        /// <summary>
        /// Set whenever a token arrives and cleared when a login or update request is begun, so
        /// after a request completes it tells whether newer tokens are waiting to be sent.
        /// </summary>
        private bool _hasIncomingTokenDuringRequest;

        // Injected dependencies

        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;
        private readonly RetryTimer _reconnectRetryTimer;

        private readonly string _siteId;
        private readonly string _debugName;

        // Logic members
        bool _invalidClaimsTokenDetected;

        public bool IsConnected { get; private set; }

        /// <summary>
        /// True until the channel is connected with no login or update left; for example, a
        /// connected gateway that just received new device claims needs an update again.
        /// </summary>
        public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing;

        /// <summary>
        /// Starts at Login so the first pass on a connected channel logs in.
        /// </summary>
        private TokenActions _tokenAction = TokenActions.Login;
        public string GatewayName { get; }

        /// <summary>
        /// Serializes DisposeControlChannel, which both Process and Dispose reach.
        /// </summary>
        private readonly object _controlChannelDisposeLock = new object();

        public GatewayLogic(string siteId, string gatewayName, string debugName,
            IControlChannelFactory controlChannelFactory, ITokenProvider tokenProvider,
            IDeviceClaimsTokenConsumer deviceTokenConsumer,
            RetryTimer increasingRetryTimer)
        {
            _siteId = siteId;
            GatewayName = gatewayName;
            _debugName = debugName;
            _tokenProvider = tokenProvider;
            _controlChannelFactory = controlChannelFactory;
            _reconnectRetryTimer = increasingRetryTimer;

            // The token sources hold references to this instance through these handlers until
            // CleanUp removes them in Dispose.
            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;

            _deviceTokenConsumer = deviceTokenConsumer;
            _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
        }

        public void ChangeTimeoutBehavior(RetryTimer.Behavior behavior)
        {
            _reconnectRetryTimer.TimeoutBehavior = behavior;
        }

        /// <summary>
        /// Only queues a login; the existing channel is kept and the login runs on the next pass
        /// the timer allows, unless a claims refresh is still awaited.
        /// </summary>
        public void ForceReconnect()
        {
            _tokenAction = TokenActions.Login;
        }

        public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
        {
            // Does nothing while no channel client exists.
            _controlChannelClient?.SendUnreachableSites(siteNames);
        }

        /// <summary>
        /// Dropping the update handler makes the next update step begin a fresh request with the
        /// newest tokens; the result of the request in flight is then never read.
        /// </summary>
        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;
            _updateTokensRequestHandler = null;
            // A pending Login sends all current tokens anyway, so only Nothing or Update become
            // Update.
            if (_tokenAction != TokenActions.Login)
            {
                _tokenAction = TokenActions.Update;
            }
        }

        private void HandleClaimsTokenUpdated(AuthenticationData? authenticationData)
        {
            if (authenticationData == null)
            {
                return;
            }

            Log.Debug(_debugName.CreateCallerLog($"New claims token [{authenticationData.ClaimsToken.Info.TokenId}] supplied. Will send it."));
            NewTokenArrived();
            // Clearing this after NewTokenArrived lets a login that was held back for the
            // refreshed claims token proceed on the next pass.
            _waitingClaimsTokenUpdate = false;
        }

        private void HandleEntitlementTokensUpdated(AuthorizationData? authorizationData)
        {
            // Expired entitlement tokens are not pushed; ProcessInternal returns Failed on every
            // pass while they stay expired.
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return;
            }

            Log.Debug(_debugName.CreateCallerLog($"New entitlement token supplied. Will send it."));

            NewTokenArrived();
        }

        private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken? deviceClaimsToken)
        {

            // Device claims are only sent once the entitlement tokens are neither Invalid nor
            // Expired; a null device claims token is ignored.
            if (deviceClaimsToken == null || _tokenProvider.EntitlementTokensValidity is TokenValidity.Invalid or TokenValidity.Expired)
            {
                Log.Debug(_debugName.CreateCallerLog($"Not updating device claims because tokens are not valid yet."));
                return;
            }

            Log.Debug(_debugName.CreateCallerLog($"New device claims supplied. Will send it."));

            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        private void CleanUp()
        {
            DisposeControlChannel();

            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
            _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;

            _waitingClaimsTokenUpdate = false;

            // With Nothing here, NeedsUpdate depends only on IsConnected.
            _tokenAction = TokenActions.Nothing;
        }

        private void DisposeControlChannel()
        {
            lock (_controlChannelDisposeLock)
            {
                // cleanup the request handlers
                _loginRequestHandler = null;
                // The handlers are cleared even when no client exists, so any later client starts
                // with new requests.
                _updateTokensRequestHandler = null;

                // cleanup the client
                if (_controlChannelClient == null)
                {
                    return;
                }

                Log.Debug(_debugName.CreateCallerLog($"Disposing control channel client"));

                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                // Nulling the field makes ProcessInternal build a new client on its next pass.
                _controlChannelClient = null;

                // No need for explicit disconnect. Disposing the client will stop the client engine, which will also trigger 
                // OriginDisconnected event and we will handle that and trigger full reconnect and connection.
            }
        }


        public void Process(Time currentTime)
        {
            // Between retries every call returns at once without touching the channel.
            if (!_reconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // Because the timer is restarted up front, a pass that ends Failed or in a
                // logged-only exception such as IOException waits for the timer before the next
                // attempt; the other outcomes reset it below.
                _reconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

                var result = ProcessInternal();

                // Cleared after a successful pass, so only two consecutive invalid claims token
                // failures lead to the permanent stop below; passes that wait for the refreshed
                // claims token or for the login's answer do not count.
                if (result == ProcessResult.Success && !_waitingClaimsTokenUpdate)
                {
                    _invalidClaimsTokenDetected = false;
                }

                if (result != ProcessResult.Failed)
                {
                    // Success, Continue and Aborted reset the timer; IsConnected becomes true only
                    // on Success with a Connected channel and is otherwise left as it was.
                    _reconnectRetryTimer.Reset();

                    if (result == ProcessResult.Success)
                    {
                        if (_controlChannelClient?.Connection == ControlChannel.Interfaces.Connection.Connected)
                        {
                            IsConnected = true;
                        }
                    }
                    return;
                }
            }
            catch (ClaimsTokenInvalidException e)
            {
                Log.Warn(_debugName.CreateCallerLog(
                    $"Could not process the claims token. Reason: {e.Message}."));
                if (_invalidClaimsTokenDetected)
                {
                    ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);

                    // We already had a problem, the engine should decide to UpdateClaimsToken, if available
                }
                else
                {
                    _invalidClaimsTokenDetected = true;

                    Log.Warn(_debugName.CreateCallerLog(
                        $"Will try to refresh claims token once."));

                    // On the first failure a single refresh is requested by token id; a login
                    // waiting for the refreshed token is queued only if the provider accepts the
                    // request.
                    if (_tokenProvider.RefreshClaimsToken(e.TokenId))
                    {
                        _tokenAction = TokenActions.Login;
                        _waitingClaimsTokenUpdate = true;
                    }
                }
            }
            catch (NewClaimsTokenRequiredException e)
            {
                Log.Warn(_debugName.CreateCallerLog(
                    $"Rejected the claims token. Reason: {e.Message}. Will try to refresh."));

                _reconnectRetryTimer.Reset();
                // The rejected token id is passed with 0; as above, a login waiting for the new
                // claims token is queued only if the provider returns true, but this case has no
                // once-only limit.
                if (_tokenProvider.UpdateTokenId(e.TokenId, 0))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
            catch (NewEntitlementTokenRequiredException e)
            {
                Log.Warn(_debugName.CreateCallerLog(
                    $"Rejected the entitlement token. Reason: '{e.Message}."));
                _reconnectRetryTimer.Reset();
                // No login is queued here; if the provider later raises
                // OnEntitlementTokensUpdated, the new token goes out through an update request.
                _tokenProvider.UpdateTokenId(e.TokenId, 0);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error(_debugName.CreateCallerLog(
                    $"Incompatible API version '{e.Message}'."));
                // Retries stop here, as after a second invalid claims token in a row.
                ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
            }
            catch (SessionNotFoundException)
            {
                Log.Warn(_debugName.CreateCallerLog(
                    $"Session not found."));

                _reconnectRetryTimer.Reset();
                // The session is gone, so the next pass logs in again on the existing channel
                // without waiting for any token refresh.
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (IOException io)
            {
                // Only logged; the timer stays as restarted above, so the next attempt waits for
                // it.
                Log.Warn(_debugName.CreateCallerLog(
                    $"Connection/request failed. Reason: '{io.Message}'."));
            }
            catch (Exception e) when (e is InvalidDeviceClaimsException or OperationFailedException)
                {
                Log.Error(_debugName.CreateCallerLog(
                    $"Connection to failed due to '{e.Message}'."));
            }

            // Reached after every Failed result and every handled exception; exceptions of other
            // types propagate out of Process.
            IsConnected = false;
        }

        private ProcessResult ProcessInternal()
        {
            // Failed leaves the retry timer running, so expiry is rechecked each time the timer
            // fires and not on every call.
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ||
            _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return ProcessResult.Failed;
            }

            if (_controlChannelClient != null && _controlChannelClient.Connection == ControlChannel.Interfaces.Connection.Disconnected)
            {
                Log.Warn(_debugName.CreateCallerLog($"Gateway connection is lost. Will reconnect."));
                // Disposing also clears both request handlers, so the client created below starts
                // with a new login.
                DisposeControlChannel();
            }

            if (_controlChannelClient == null)
            {
                Log.Info(_debugName.CreateCallerLog($"Creating a new connection."));

                IControlChannelClient client;
                try
                {
                    // The factory receives this instance, and the client is only stored if
                    // creation does not throw.
                    client = _controlChannelFactory.CreateControlChannelClient(this);
                }
                catch (IOException e)
                {
                    Log.Error(_debugName.CreateCallerLog($"Connection problem with reason: {e.Message}."));
                    return ProcessResult.Failed;
                }

                _controlChannelClient = client;
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;
                // A new channel has no session yet, so a login is required whatever the previous
                // state was.
                _tokenAction = TokenActions.Login;
            }

            return ProcessApis(_controlChannelClient);
        }

        private bool ControlChannelConnected()
        {
            return _controlChannelClient != null && _controlChannelClient.Connection == ControlChannel.Interfaces.Connection.Connected;
        }

        /// <summary>
        /// Processes the control channel APIs and returns the outcome of the current step.
        /// </summary>
        private ProcessResult ProcessApis(IControlChannelClient controlChannelClient)
        {
            // Connected
            if (ControlChannelConnected() && _tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                // Step-1: Control Channel session management
                var loginResult = HandleLoginRequest(controlChannelClient);

                if (loginResult == ProcessResult.Failed)
                {
                    Log.Info(_debugName.CreateCallerLog($"Rejected the login request."));
                }

                // Aborted means the login was skipped for a token renewal; it stays pending until the
                // renewed token arrives.
                if (loginResult != ProcessResult.Success)
                {
                    // Continue while the login is outstanding, Failed when it is rejected, Aborted
                    // when the entitlement token has expired; _tokenAction stays Login in all
                    // three cases.
                    return loginResult;
                }

                Log.Info(_debugName.CreateCallerLog($"Successfully logged in."));

                // session is established
                if (!_hasIncomingTokenDuringRequest)
                {
                    // No token arrived while the login was in flight, so the gateway has
                    // everything and nothing remains to do.
                    _tokenAction = TokenActions.Nothing;
                    return loginResult;
                }

                // Tokens that arrived during the login were not part of it, so the update step
                // below runs in this same pass.
                _tokenAction = TokenActions.Update;
            }

            // Logged in, sending updates
            if (ControlChannelConnected() && _tokenAction == TokenActions.Update)
            {
                var updateResult = HandleUpdateTokensRequest(controlChannelClient);

                // Aborted means there was no token to send, and it falls through to clear
                // _tokenAction.
                if (updateResult != ProcessResult.Aborted)
                {
                    if (updateResult == ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog($"Rejected the update-tokens request."));
                    }

                    if (updateResult != ProcessResult.Success)
                    {
                        return updateResult;
                    }

                    Log.Info(_debugName.CreateCallerLog($"Successfully updated tokens."));

                    // If post-login gateway requests reply to our login request, the update handler is nulled
                    // in order to process it as login request in the next itteration. We do not want to override processing login-request
                    // with update-tokens then. We want to process the received login request as soons as possible.
                    // We should still update tokens that we have received last (_hasIncomingTokenDuringRequest).
                    // If there were no tokens do not continue, it is possible that no more are coming and we may hang/timeout
                    if (_hasIncomingTokenDuringRequest)
                    {
                        // Continue keeps _tokenAction at Update, so the newer tokens are sent in a
                        // later pass.
                        return ProcessResult.Continue;
                    }
                }

                // Reached after a successful update with no newer token, or when there was nothing
                // to send.
                _tokenAction = TokenActions.Nothing;
            }
            // Also returned while the channel is not Connected yet, so a connecting channel resets
            // the timer in Process without setting IsConnected.
            return ProcessResult.Success;
        }

        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            var entToken = _tokenProvider.GetEntitlementToken(_siteId);

            // A null token makes this comparison false, so the login goes ahead without the expiry
            // check; expiry is judged against local time.
            if (entToken?.TokenInfo.ExpirationTime < DateTime.Now)
            {
                Log.Warn(_debugName.CreateCallerLog("Entitlement Token has expired. Will renew."));
                _reconnectRetryTimer.Reset();
                // Returning Aborted keeps _tokenAction at Login, so the login is tried again in a
                // later pass after the renewal is requested.
                _tokenProvider.UpdateTokenId(entToken.TokenInfo.TokenId, 0);
                return ProcessResult.Aborted;
            }

            // A handler is only begun when none is pending; with no claims token no request is
            // begun and Success is returned, which ProcessApis handles as a completed login.
            if (_loginRequestHandler == null && !CreateLoginRequest(controlChannelClient, out _loginRequestHandler))
            {
                return ProcessResult.Success;
            }

            if (!_loginRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            var loginRequestHandler = _loginRequestHandler;

            // the request is not reusable, reset it to create a new request in the next iteration
            _loginRequestHandler = null;

            if (!loginRequestHandler.GetResult())
            {
                // Failed, but this may not be an issue
                return ProcessResult.Failed;
            }

            return ProcessResult.Success;
        }

        private bool CreateLoginRequest(IControlChannelClient controlChannelClient, out IControlChannelRequestHandler requestHandler)
        {
            requestHandler = null;
            var claimsToken = _tokenProvider.ClaimsToken;
            var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);

            if (claimsToken == null)
            {
                _loginRequestHandler = null;
                return false;
            }

            Log.Info(_debugName.CreateCallerLog($"Logging in."));

            // Only tokens that arrive after this point count as newer than those in the login.
            _hasIncomingTokenDuringRequest = false;

            // The device claims and entitlement tokens may be null here; only the claims token is
            // required.
            requestHandler = controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
            return true;
        }

        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            // Aborted when none of the three tokens is available to send.
            if (_updateTokensRequestHandler == null && !CreateTokenUpdateRequest(controlChannelClient, out _updateTokensRequestHandler))
            {
                return ProcessResult.Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            var updateTokensRequestHandler = _updateTokensRequestHandler;

            // the request is not reusable, reset it to create a new request in the next iteration
            _updateTokensRequestHandler = null;

            if (!updateTokensRequestHandler.GetResult())
            {
                // Failed, but this may not be an issue
                return ProcessResult.Failed;
            }

            return ProcessResult.Success;
        }

        private bool CreateTokenUpdateRequest(IControlChannelClient controlChannelClient, out IControlChannelRequestHandler requestHandler)
        {
            requestHandler = null;
            // Expired tokens are passed as null; for example, an expired claims token with valid
            // entitlement tokens still gives a request carrying only the entitlement token and the
            // device claims.
            var claimsToken = _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ? null : _tokenProvider.ClaimsToken;
            var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            var entitlementToken = _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired
                ? null
                : _tokenProvider.GetEntitlementToken(_siteId);

            // With all three null no request is begun and the handler stays null.
            if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
            {
                _updateTokensRequestHandler = null;
                return false;
            }

            Log.Info(_debugName.CreateCallerLog($"Updating tokens."));

            _hasIncomingTokenDuringRequest = false;
            requestHandler = controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
            return true;
        }
    }
}
