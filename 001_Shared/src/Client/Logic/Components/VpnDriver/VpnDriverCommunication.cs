/*
 * Wraps an RPC link to the VPN driver and turns its calls and callbacks into plain methods and
 * events. Outgoing calls go through SendRequest and SendNotification. These report lost-link
 * failures as a Disconnected status plus an IOException, and report remote errors through OnError.
 * Driver callbacks arrive through a VpnDriverRpcService built around this instance, and the public
 * Handle methods re-raise them as events. When the shim multi-user filter loads at construction,
 * deploy adds an address mapping and undeploy, disconnect and close remove it.
 * VpnDriverControlChannel builds a per-site text stream on a control-channel communication
 * interface: it queues incoming messages for its site, splits outgoing text at newlines into JSON
 * documents, and turns a lost connection into IOException for readers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Ssl;
using Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverCommunication
    {
        public delegate void PauseOrResumeDelegate(bool pause);
        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
        public event ErrorDelegate? OnError;
        public event SiteStatusChangedDelegate? OnSiteStatusChanged;
        public event CommunicationStatusChangedDelegate? OnStatusChanged;
        public event ControlChannelMessageReceivedDelegate? OnSendToMessageReceived;
        public event ControlChannelErrorReceivedDelegate? OnSendToErrorReceived;
        public event PauseOrResumeDelegate? OnPauseOrResumeReceived;
        public event NetworkIdleStatusDelegate? OnNetworkIdleStatusReceived;

        /// <summary>
        /// True only when shim_mum_enable returned OK; every other result turns MumAddMapping and
        /// MumRemoveMapping into no-ops.
        /// </summary>
        private readonly bool _isMultiClient;
        private readonly VpnRpc _rpc;

        public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            var vpnDriverRpcService = new VpnDriverRpcService(this);

            // The RPC layer is built around a service object that already holds this instance, so
            // the service must be created first.
            _rpc = new VpnRpc(vpnDriverRpcService, vpnDriverCommunicationFactory);
            // A disconnect reported by the RPC layer takes the same path as Close and failed
            // sends: the status becomes Disconnected and the mapping is removed.
            _rpc.OnDisconnected += HandleDisconnect;

            var mumResult = SslWrapper.shim_mum_enable();
            // NO_DLL leaves multi-user mode off without a log entry; any other non-OK result is
            // logged as a warning and also leaves it off.
            switch(mumResult)
            {
                case SslWrapper.ShimMumResult.OK:
                    _isMultiClient = true;
                    Log.Info("Multi-user mode enabled");
                    break;
                case SslWrapper.ShimMumResult.NO_DLL:
                    break;
                default:
                    Log.Warn($"Multi-user install found, but filter failed to load, error={mumResult}");
                    break;
            }
        }

        public void HandlePauseResume(bool pause)
        {
            var state = pause ? "Pause" : "Resume";
            Log.Info($"'{state}' received from the driver.");

            OnPauseOrResumeReceived?.Invoke(pause);
        }

        public void HandleNetworkIdleStatus(uint secondsIdle)
        {
            Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");

            OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
        }

        /// <summary>
        /// The status is reported as Connected only after _rpc.Connect returns, so an exception
        /// there leaves the status unchanged; a failed hello is only logged and does not undo the
        /// connect.
        /// </summary>
        public void Connect()
        {
            _rpc.Connect();
            SetStatus(VpnDriverCommunicationStatus.Connected);
            HandleHello();
        }

        private void MumRemoveMapping()
        {
            if (!_isMultiClient)
            {
                return;
            }

            Log.Info("Removing multi-user mapping");
            SslWrapper.shim_mum_remove_mapping();
        }

        private void MumAddMapping(string? ip)
        {
            if (!_isMultiClient || ip == null)
            {
                return;
            }

            Log.Info("Adding multi-user mapping for " + ip);
            SslWrapper.shim_mum_add_mapping(ip);
        }

        /// <summary>
        /// Disconnected is reported before the link is closed. HandleDisconnect already removes the
        /// mapping, so in multi-user mode the shim removal call runs twice.
        /// </summary>
        public void Close()
        {
            HandleDisconnect();
            _rpc.Close();
            MumRemoveMapping();
        }

        /// <summary>
        /// If the deploy request throws, no mapping is added. Only the first site's allocated IPv4
        /// is mapped, and a null address skips the mapping.
        /// </summary>
        public void Deploy(SiteConfig siteConfig)
        {
            Log.Trace("deploy");
            SendRequest("deploy", siteConfig);
            MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
        }

        public void UnDeploy()
        {
            Log.Trace("undeploy");
            // As a notification, undeploy waits for no reply and gets no remote error back; the
            // mapping is removed only if the send did not throw.
            SendNotification("undeploy", null);
            MumRemoveMapping();
        }

        public void Disconnect(DisconnectedGateway disconnectedGateway)
        {
            Log.Trace("disconnect");
            SendNotification("disconnect", disconnectedGateway);
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            Log.Trace("setloglevel");
            var level = logLevel.ToString();
            // The driver answers 0 for success. A remote error makes SendRequest<int> raise
            // OnError and return default(int), which is 0, so that case does not throw here.
            if (SendRequest<int>("setloglevel", new object[] { level }) != 0)
            {
                throw new OperationFailedException("Couldn't set loglevel");
            }
        }

        public void LogExtraInfo()
        {
            Log.Trace("log-extra-info");
            try
            {
                // Limited to 1000 ms. Every failure, including a timeout, is logged and swallowed,
                // but SendRequest may already have reported Disconnected.
                SendRequest("log-extra-info", null, 1000);
            }
            catch(Exception)
            {
                Log.Warn("Failed to request logging of extra information.");
            }
        }

        private void HandleDisconnect()
        {
            SetStatus(VpnDriverCommunicationStatus.Disconnected);
            MumRemoveMapping();
        }

        /// <summary>
        /// No status is stored, so repeated Disconnected reports raise OnStatusChanged every time.
        /// </summary>
        private void SetStatus(VpnDriverCommunicationStatus status)
        {
            NotifyOnStatusChanged(status);
        }

        private void SendNotification(string method, object? parameter)
        {
            try
            {
                _rpc.Notification(method, parameter);
            }
            catch(Exception exception) when (exception is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();

                // Only thrown to ensure retry logic.
                throw new IOException(exception.Message);
            }
        }

        private void SendRequest(string method, object? parameters, int? timeoutMilliseconds = null)
        {
            try
            {
                _rpc.Request(method, parameters, timeoutMilliseconds);
            }
            catch(AggregateException exception) when (exception.InnerException is RemoteInvocationException ex)
            {
                HandleError((VpnErrorCode)ex.ErrorCode, ex.Message);

                throw new RpcException(new RpcError
                {
                    Code = ex.ErrorCode,
                    Message = ex.Message,
                });
            }
            catch(Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                // Unlike the other two send paths, this one also closes the RPC link before
                // reporting the disconnect.
                _rpc?.Close();
                HandleDisconnect();

                // Only thrown to ensure retry logic.
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Unlike the untyped overload, a remote error here is reported and then answered with
        /// default(T) instead of an exception, so callers must treat default as failure.
        /// </summary>
        private T? SendRequest<T>(string method, params object?[] parameters)
        {
            try
            {
                return _rpc.Request<T>(method, parameters);
            }
            catch(RemoteInvocationException ex)
            {
                HandleError((VpnErrorCode)ex.ErrorCode, ex.Message);
                return default;
            }
            catch(Exception exception) when (exception is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();

                // Only thrown to ensure retry logic.
                throw new IOException(exception.Message);
            }
        }

        public void HandleOnLogDelegate(string logMessage)
        {
            Log.Debug("Log:" + logMessage);
        }

        public void HandleError(VpnErrorCode vpnErrorCode, string message)
        {
            OnError?.Invoke(vpnErrorCode, message);
        }

        public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string? ip4, string? ip6)
        {
            // The sites are serialized only when debug logging is on, so the serialization cost is
            // skipped otherwise.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"OnStatus: '{Serializer.ToJson(sites)}'");
            }

            NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
        }

        public void SendToMessage(VpnDriverControlChannelMessageContract contract)
        {
            if (Log.IsTraceEnabled)
            {
                Log.Trace($"'{Serializer.ToJson(contract)}'");
            }

            // Every outgoing control-channel message carries the same fixed id. The incoming
            // handlers route by siteId and only log the id.
            contract.Id = "staticid";
            SendNotification("send-to", contract);
        }

        public void HandleOnSendToMessage(string id, string siteId, object message)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"'{id}', '{siteId}', '{Serializer.ToJson(message)}'");
            }

            OnSendToMessageReceived?.Invoke(siteId, message);
        }

        public void HandleOnSendToError(string id, string siteId)
        {
            Log.Debug($"'{id}', '{siteId}'");

            OnSendToErrorReceived?.Invoke(siteId);
        }

        public void HandleHello()
        {
            // SendNotification has already reported Disconnected before rethrowing, so the
            // IOException is only logged; other exception types still propagate.
            try
            {
                SendNotification("hello", null);
            }
            catch(IOException exception)
            {
                Log.Warn($"Unable to send notification '{exception.Message}'");
            }
        }

        private void NotifyOnSiteStatusesChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
        {
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        }

        private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
        {
            OnStatusChanged?.Invoke(status);
        }
    }

    /// <summary>
    /// Each instance serves one site id. It subscribes to the shared communication events and
    /// ignores messages and errors for other sites.
    /// </summary>
    public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
    {
        private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
        private readonly string _siteId;
        /// <summary>
        /// Cancelled on connection loss, on a site error or in Dispose. The source is never
        /// replaced, so once it is cancelled every later read throws IOException.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Unbounded, so writes do not block, and messages accumulate while nobody reads.
        /// </summary>
        private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();
        /// <summary>
        /// Holds the text after the last newline seen until a later SendMessage supplies the next
        /// newline; it is only touched under _writeLock.
        /// </summary>
        private string _sendBuffer = "";
        private readonly object _writeLock = new object();

        public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
        {
            _siteId = siteId;
            _vpnDriverCommunication = vpnDriverCommunication;
            vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
            vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
            vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
        }

        private void FilterIncomingMessage(string siteId, object message)
        {
            if (siteId != _siteId)
            {
                return;
            }

            // Incoming messages arrive as objects and are serialized back to JSON text for
            // readers.
            var json = Serializer.ToJson(message);
            try
            {
                // After Dispose completes the writer, TryWrite returns false and the message is
                // dropped.
                _incomingMessages.Writer.TryWrite(json);
            }
            catch(InvalidOperationException)
            {
                // Peer cancelled - nothing to do.
            }
        }

        private void ConnectionChanged(bool connected)
        {
            if (!connected)
            {
                // A connection loss cancels every channel instance, whatever its site.
                _cancellationTokenSource.Cancel();
            }
        }

        private void Disconnect(string siteId)
        {
            if (siteId != _siteId)
            {
                return;
            }
            _cancellationTokenSource.Cancel();
        }

        public string ReadMessage()
        {
            try
            {
                ValueTask<string> readValue = _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
                // This blocks the calling thread until a message arrives or the token is
                // cancelled. A pending ValueTask cannot be waited on, so it is waited on as a task.
                return readValue.AsTask().GetAwaiter().GetResult();
            }
            catch(OperationCanceledException)
            {
                // Cancellation and a completed channel both surface as IOException; the message
                // tells a lost connection from a closed channel.
                throw new IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch(ChannelClosedException)
            {
                throw new IOException($"'{_siteId}': connection already closed.");
            }
        }

        public async Task<string> ReadMessageAsync()
        {
            try
            {
                return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
            }
            catch(OperationCanceledException)
            {
                throw new IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch(ChannelClosedException)
            {
                throw new IOException($"'{_siteId}': connection already closed.");
            }
        }

        /// <summary>
        /// Text accumulates until a newline arrives, and then the text up to it is sent as one JSON
        /// document. For example, "{\"a\":" followed by "1}\n{" is sent once as {"a":1}, and "{"
        /// stays buffered.
        /// </summary>
        public void SendMessage(string message)
        {
            lock (_writeLock)
            {
                _sendBuffer += message;
                // Only the first newline is handled per call. For example, "{}\n{}\n" sends the
                // first {} and leaves "{}\n" buffered until the next call.
                int index = _sendBuffer.IndexOf('\n');
                if (index == -1)
                {
                    return;
                }

                // Only the text up to the first newline is sent. What follows it is the start of the
                // next message and stays buffered.
                string json = _sendBuffer.Substring(0, index);
                _sendBuffer = _sendBuffer.Substring(index + 1);

                // Invalid JSON makes Parse throw to the caller after the line has already been
                // removed from the buffer, so that line is lost.
                var doc = JsonDocument.Parse(json);
                var contract = new VpnDriverControlChannelMessageContract
                {
                    SiteId = _siteId,
                    Message = doc,
                };

                // Sending inside the lock keeps messages from one buffer in the order their
                // newlines arrived.
                _vpnDriverCommunication.SendControlChannelMessage(contract);
            }
        }

        public Task SendMessageAsync(string message)
        {
            // Concurrent calls are serialized by the lock inside SendMessage, but the order in
            // which pool threads enter it is not fixed.
            return Task.Run(() => SendMessage(message));
        }

        public void Dispose()
        {
            try
            {
                // Cancelling first makes a blocked reader fail with IOException; completing the
                // writer then makes later TryWrite calls return false.
                _cancellationTokenSource.Cancel();
                _incomingMessages.Writer.Complete();
                _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
                _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
                _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;
            }
            catch(ThreadAbortException)
            {
                // It is ok to fail if we were already canceled.
            }
        }
    }
}
