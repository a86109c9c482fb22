/*
 * Drives an IVpnDriver from a periodic Process call that runs only when the reconnect retry timer
 * allows. Each due run connects when prerequisites hold and pushes the log level when flagged. It
 * then closes the link, or synchronizes the site config, depending on the site status provider's
 * prerequisites, applies queued site updates and reports disconnected gateways. Driver events
 * arrive on callback threads. Site updates are queued under a lock on the provider and applied
 * only inside Process, while a connection loss clears the queue and marks all sites disconnected.
 * While the provider reports a suspended session, driver events are ignored.
 */
using System;
using System.IO;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverLogic
    {
        public delegate void VpnDriverSettingsChangedDelegate(bool connected, string? ipV4, string? ipV6);
        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

        public event VpnDriverSettingsChangedDelegate? OnVpnStatusUpdated;
        public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

        /// <summary>
        /// Mirrors the last connection event seen here, not _vpnDriver.Connected; it gates
        /// acceptance of site updates.
        /// </summary>
        private bool _connected;
        private string? _ipV4;
        private string? _ipV6;

        private readonly IVpnDriver _vpnDriver;
        private readonly RetryTimer _vpnDriverReconnectRetryTimer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly string? _debugName;

        /// <summary>
        /// Set after a fresh connect or a log level change, and cleared only after SetLogLevel
        /// returns, so a failed push is tried again on the next due run.
        /// </summary>
        private bool _trySetLogLevel;
        /// <summary>
        /// Becomes true on a run where prerequisites hold; it makes the close on lost prerequisites
        /// happen once rather than on every run.
        /// </summary>
        private bool _canUnDeploy;
        /// <summary>
        /// Latest site update from the driver that Process has not yet applied; a newer update
        /// replaces it, and it is read and written only under the provider lock.
        /// </summary>
        private Sites.Types.Sites? _updatedSites;

        public LogicStatus Status { get; private set; }

        public VpnDriverLogic(
            IVpnDriver vpnDriver,
            RetryTimer reconnectRetryTimer,
            ISiteStatusProvider siteStatusProvider,
            ICertificateProvider certificateProvider)
        {
            Status = LogicStatus.Working;

            _debugName = vpnDriver.DriverName;
            _vpnDriver = vpnDriver;

            _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
            _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;

            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;

            _vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
            _vpnDriver.OnError += HandleError;
            _vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;

            Log.OnLogLevelChanged += HandleLogLevelChanged;
        }

        /// <summary>
        /// Handlers are removed before Close, so events raised while closing no longer reach this
        /// instance.
        /// </summary>
        public void Dispose()
        {
            _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
            _vpnDriver.OnError -= HandleError;
            _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged -= HandleLogLevelChanged;

            Log.Info(_debugName.CreateCallerLog("Closing connection."));
            _vpnDriver.Close();
        }

        public void Process(Time currentTime)
        {
            // Working is set on every call, including calls where the timer is not due, so Idle
            // lasts only until the next call.
            Status = LogicStatus.Working;

            if(!_vpnDriverReconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // The timer is restarted with Normal behavior before the work, so a run that
                // throws waits the normal retry delay; only a completed run sets it back to
                // Inactive.
                _vpnDriverReconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

                if(ProcessInternal())
                {
                    // reset
                    _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;

                    // ProcessInternal returns true whenever it does not throw, so this branch
                    // follows every completed run.
                    if (!_vpnDriver.OutOfSync)
                    {
                        Status = LogicStatus.Idle;
                    }
                }
            }
            catch(IOException exception)
            {
                // IOException and RpcException are logged and retried once the timer is due again;
                // FormatException and NotImplementedException become
                // ApiVersionIncompatibleException and leave Process.
                Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{exception.Message}'."));
            }
            catch(RpcException exception)
            {
                Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{exception.RpcError}'."));
            }
            catch(FormatException e)
            {
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch(NotImplementedException exception)
            {
                throw new ApiVersionIncompatibleException(exception.Message, exception);
            }
        }

        public void LogExtraInfo()
        {
            _vpnDriver.LogExtraInfo();
        }

        private bool ProcessInternal()
        {
            if (!_vpnDriver.Connected)
            {
                if (!_siteStatusProvider.ArePrerequisitesFulfilled())
                {
                    // Staying disconnected while prerequisites are missing counts as a completed
                    // run.
                    return true;
                }

                Log.Info(_debugName.CreateCallerLog("Connecting."));
                _vpnDriver.Connect();
                _trySetLogLevel = true;
            }

            if(_trySetLogLevel)
            {
                Log.Info(_debugName.CreateCallerLog($"Setting log level to '{Log.Level}'."));
                _vpnDriver.SetLogLevel(Log.Level);
                _trySetLogLevel = false;
            }

            // Prerequisites are read again here, so a connected driver is closed once if they are
            // lost.
            if (!_siteStatusProvider.ArePrerequisitesFulfilled())
            {
                if (_canUnDeploy)
                {
                    Log.Info(_debugName.CreateCallerLog("Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                    _vpnDriver.Close();
                    _canUnDeploy = false;
                }
            }
            else
            {
                _canUnDeploy = true;

                // Connected is checked again because a close in an earlier run may have left the
                // driver disconnected while prerequisites now hold.
                if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
                {
                    _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
                }
            }

            // Site updates arrive on driver callback threads. They are handed over here under
            // the provider lock so Sites is replaced on the Process thread; the queue is checked
            // under it too, as a driver disconnect may clear it meanwhile.
            lock (_siteStatusProvider)
            {
                if (_updatedSites != null)
                {
                    Log.Debug(_debugName.CreateCallerLog("Applying site updates from the driver."));

                    _siteStatusProvider.Sites = _updatedSites;
                    _updatedSites = null;
                }
            }

            // Disconnected sites collected by the provider are forwarded to the driver only when
            // at least one is pending.
            var disconnectedSites = _siteStatusProvider.PopDisconnectedSites();
            if (disconnectedSites.Count > 0)
            {
                _vpnDriver.GatewayDisconnected(disconnectedSites);
            }

            return true;
        }

        private void HandleError(VpnErrorCode code, string message)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver error because this session is suspended");
                return;
            }

            Log.Warn(_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}"));

            // Handle potential client certificate invalidation (CA certificate updated)
            if (code.IsBadClientCertificate() &&
                _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
            {
                Log.Info(_debugName.CreateCallerLog($"Rejected the VPN certificate with '{message}'. Will renew it."));
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }
        }

        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring idle timeout update because this session is suspended");
                return;
            }

            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site update because this session is suspended");
                return;
            }

            // This unlocked check is repeated under the lock, because a disconnect can clear the
            // queue between the two.
            if (!_connected)
            {
                Log.Debug("Ignoring site update because driver disconnect is ongoing");
                return;
            }

            var statuses = string.Join(";", sites.Statuses);
            Log.Debug(_debugName.CreateCallerLog($"Statuses: '{statuses}'"));
            lock (_siteStatusProvider)
            {
                // A disconnect reported meanwhile has dropped the queue: this update is stale.
                if (!_connected)
                {
                    return;
                }

                // Only the newest update is kept; an unapplied older one is discarded.
                if (_updatedSites != null)
                {
                    Log.Debug("Got new sites updated. Ignoring queued.");
                }

                _updatedSites = sites;
            }

            // The addresses are stored outside the lock and reported with the current _connected
            // value.
            _ipV4 = ip4;
            _ipV6 = ip6;

            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleOnSiteConfigUpdated(SiteConfig? siteConfig)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site config update because this session is suspended");
                return;
            }
            Status = LogicStatus.Working;
        }

        private void VpnDriverOnConnectionChanged(bool connected)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver connection update because this session is suspended");
                return;
            }

            if (!connected)
            {
                // Queued updates are dropped so that stale site data cannot overwrite the
                // all-disconnected state that is set next, and none is queued after it.
                lock (_siteStatusProvider)
                {
                    // _connected is cleared inside the lock so that a concurrent site update sees
                    // false in its locked check and queues nothing after the reset.
                    _connected = false;
                    _updatedSites = null;
                    _siteStatusProvider.SetAllSitesDisconnected();
                }
            }

            // On connect the stored addresses from the last site update are reported again until
            // the driver sends new ones.
            _connected = connected;

            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleLogLevelChanged(LogLevel logLevel)
        {
            // Only a flag: the level is pushed on the next due run in which ProcessInternal gets
            // past the prerequisite check.
            _trySetLogLevel = true;
        }
    }
}
