/*
 * Watches the device's network on a timer, raising an event when its set of usable adapter
 * addresses changes and suspend or resume events when it moves onto or off a network marked by a
 * trusted DNS suffix. Initialize must run before Process, because Process compares each new scan
 * against the baseline that Initialize stores. Process acts only after the retry timer has timed
 * out. It then rescans the adapters, restarts the timer, checks the DNS suffix and switches the
 * suspended flag. ResetTimeout lets callers reschedule the next check.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Shared.Extensions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    public class DeviceNetworkLogic : IDeviceNetworkLogic
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly SiteStatusProvider _siteStatusProvider;
        private readonly ISystemInformationProvider _systemInformationProvider;
        /// <summary>
        /// Limits how often Process does real work; after each check that gets past it, it is
        /// restarted with Normal behavior.
        /// </summary>
        private readonly RetryTimer _checkDeviceNetworkRetryTimer;

        /// <summary>
        /// True after this instance raised OnSuspend and before its next OnResume; it decides which
        /// of the two events a DNS check may raise.
        /// </summary>
        private bool _suspended = false;
        /// <summary>
        /// Baseline of (lowercased adapter description, address text) pairs, replaced only when a
        /// non-empty scan differs from it.
        /// </summary>
        private HashSet<(string AdapterName, string IpAddress)> _adapterIps;
        private const int NetworkCheckFrequency = 30;
        /// <summary>
        /// Static, so it is shared by all instances and repeated identical errors drop from Warn to
        /// Debug across them.
        /// </summary>
        private static string _loggedErrorMessage = null;

        public event Suspend OnSuspend;

        public event Resume OnResume;

        public event IpAddressChange OnIpAddressChange;

        public DeviceNetworkLogic(
            ITokenProvider tokenProvider,
            SiteStatusProvider siteStatusProvider,
            ISystemInformationProvider systemInformationProvider)
        {
            _tokenProvider = tokenProvider;
            _siteStatusProvider = siteStatusProvider;
            _systemInformationProvider = systemInformationProvider;
            _checkDeviceNetworkRetryTimer = new RetryTimer(NetworkCheckFrequency, RetryTimer.Behavior.Inactive);
        }

        public void Initialize()
        {
            Log.Debug("Getting initial network info.");
            _adapterIps = GetValidAdapterIps();
            Log.Info("Initial network: " + string.Join(", ", _adapterIps));
        }

        /// <summary>
        /// Keeps unicast addresses of filtered adapters that are Up, dropping special-purpose IPv4
        /// and IPv6 ranges; any exception is logged and yields an empty set.
        /// </summary>
        private HashSet<(string AdapterName, string IpAddress)> GetValidAdapterIps()
        {
            try
            {
                var addresses = new HashSet<(string AdapterName, string IpAddress)>();
                foreach (NetworkInterface adapter in _systemInformationProvider.GetFilteredNetworkInterfaces())
                {
                    Log.Debug($"Checking adapter {adapter.Name}.");
                    string adapterName = adapter.Description.ToLower();
                    if (adapter.OperationalStatus != OperationalStatus.Up)
                    {
                        Log.Debug($"Adapter {adapter.Name} is ignored.");
                        continue;
                    }

                    foreach (UnicastIPAddressInformation unicastIPAddressInformation in adapter.GetIPProperties().UnicastAddresses)
                    {
                        Log.Debug($"Processing address {unicastIPAddressInformation.Address} for adapter {adapter.Name}.");
                        byte[] addressBytes = unicastIPAddressInformation.Address.GetAddressBytes();
                        string address = unicastIPAddressInformation.Address.ToString();
                        if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (address.StartsWith("0.") || address.StartsWith("127.") || address.StartsWith("169.254.") || address == "255.255.255.255")
                                continue;
                            // For example, 230 is 0b11100110, whose top four bits are 1110, so it
                            // is dropped; 192 gives 1100 and is kept.
                            if ((addressBytes[0] & 0b11110000) == 0b11100000)
                            {
                                // always exclude IPv4 multicast (224.0.0.0/4, 224.0.0.1-239.255.255.255)
                                continue;
                            }
                        }
                        else if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            // Drops ::, ::1, fe80::/10 and text starting with "2001::"; for
                            // fe80::1 the bytes are FE and 80, and 0x80 & 0xC0 equals 0x80, so it
                            // is dropped.
                            if (addressBytes.All((x) => x == 0)
                                || address == "::1"
                                || (addressBytes[0] == 0b11111110 && (addressBytes[1] & 0b11000000) == 0b10000000)
                                || address.StartsWith("2001::"))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            continue;
                        }

                        addresses.Add((adapterName, address));
                    }
                }

                return addresses;
            }
            catch (Exception e)
            {
                Log.Warn($"GetValidAdapterIps exception: {e}");
            }

            return [];
        }

        public void Process(Time currentTime)
        {
            // While the site provider reports suspended but this logic has not suspended itself,
            // the whole check is skipped, including the timer restart.
            if (_siteStatusProvider.Suspended && !_suspended)
                return;

            if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime))
                return;
            var adapterIps = GetValidAdapterIps();
            // An empty scan, such as one that failed, never replaces the baseline, so it fires no
            // change event.
            if (adapterIps.Any() && !_adapterIps.SetEquals(adapterIps))
            {
                Log.Info($"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\n" +
                         $"After: {string.Join(", ", adapterIps)}");
                _adapterIps = adapterIps;
                OnIpAddressChange?.Invoke();
            }

            // Restarted here so the early returns below still wait a full period before the next
            // check.
            _checkDeviceNetworkRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

            // A null AuthorizationData gives a null suffix, which is passed on to the match.
            string trustedDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
            Log.Debug($"Checking trusted DNS Suffix '{trustedDnsSuffix}'.");

            // Found suffixes are logged only while not suspended, so repeated checks on the
            // trusted network stay quiet.
            bool logWhatYouFind = !_suspended;
            if (IsDnsSuffixPresent(trustedDnsSuffix, logWhatYouFind))
            {
                // Events fire only on a transition, and each event is raised before the flag
                // changes.
                if (_suspended)
                    return;
                Log.Info("Running on a trusted network. Suspending.");
                OnSuspend?.Invoke();
                _suspended = true;
            }
            else
            {
                if (!_suspended)
                    return;
                Log.Info("Running on an untrusted network. Resuming.");
                OnResume?.Invoke();
                _suspended = false;
            }
        }

        private bool IsDnsSuffixPresent(string trustedDnsSuffix, bool logWhatYouFind)
        {
            try
            {
                var dnsSuffixes = _systemInformationProvider.GetFilteredDnsSuffixes();
                return dnsSuffixes.ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
            }
            catch (Exception ex)
            {
                var message = $"Error when trying to check if DnsSuffix is set to verify if running in a trusted network. {ex.Message}";
                if (message != _loggedErrorMessage)
                {
                    _loggedErrorMessage = message;
                    Log.Warn(message);
                }
                else
                {
                    Log.Debug(message);
                }
                // A failed check counts as untrusted, so a suspended instance resumes.
                return false;
            }
        }

        /// <summary>
        /// Reschedules the next network check outside Process; with a null addSeconds only the
        /// reset is done.
        /// </summary>
        public void ResetTimeout(int? addSeconds = null)
        {
            _checkDeviceNetworkRetryTimer.Reset();
            if (addSeconds.HasValue)
                _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(addSeconds.Value);
        }
    }
}
