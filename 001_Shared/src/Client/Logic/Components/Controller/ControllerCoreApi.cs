using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Debug;
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Front for one controller connection: holds the fetcher built for the API version in use and
    /// checks it exists before each call.
    /// </summary>
    public class ControllerCoreApi
    {
        private readonly ControllerFetcherFactory _factory;
        private readonly int _connectionTimeout;

        private IControllerFetcher _implementation;

        /// <summary>
        /// Newest API version this client speaks; GetCaCertificate falls back below it when the
        /// controller refuses.
        /// </summary>
        private int ApiVersionInUse => 4;

        private string _overrideSrcIp;

        public bool IsInitialized => _implementation != null;
        public ControllerUrl ControllerUrl { get; private set; }

        public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
        {
            _overrideSrcIp = overrideSrcIpProvider.OverrideSrcIp;
            // Keeps the source IP current, but only fetchers created after an update pick it up;
            // the live fetcher keeps the value it was built with.
            overrideSrcIpProvider.OnOverrideSrcUpdated += () =>
            {
                _overrideSrcIp = overrideSrcIpProvider.OverrideSrcIp;
            };

            // This only describes how to build up the implementation, not any actual attempt at connecting/logging in.
            _connectionTimeout = connectionTimeout;
            _factory = new ControllerFetcherFactory();
        }

        /// <summary>
        /// Must run before any token, provider, script or log call, or CheckInitialized throws.
        /// </summary>
        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            ControllerUrl = controllerUrl;
            ReinitializeFetcher(controllerUrl, ApiVersionInUse, caCertificate);
        }

        /// <summary>
        /// Disposes the old fetcher before building the new one, so only one connection is held; if
        /// creation or Connect throws, IsInitialized is false.
        /// </summary>
        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCert)
        {
            ControllerUrl = controllerUrl;
            _implementation?.Dispose();
            _implementation = null;
            var implementation = CreateFetcherImpl(controllerUrl, apiVersion, caCert);
            implementation.Connect();
            _implementation = implementation;
        }

        // Cleans data that can be refresh by local device.
        public void CleanUp()
        {
            // Safe to call repeatedly; afterwards IsInitialized is false until Initialize runs
            // again.
            if (_implementation != null)
            {
                _implementation.Dispose();
                _implementation = null;
            }
        }

        /// <summary>
        /// Guards every call that needs a live fetcher.
        /// </summary>
        private void CheckInitialized()
        {
            if (_implementation == null)
            {
                throw new InvalidOperationException("Controller API is not initialized");
            }
        }

        /**
        * This function returns a copy. It will not be the same instance as the one embedded in the controller API (_implementation).
        * This makes sense because the output of this function shouldn't be used for manually fetching things from the controller.
        * That should be done via _implementation.
        */
        private IControllerFetcher CreateFetcherImpl(ControllerUrl controllerUrl, int apiVersion, string caCert)
        {
            return _factory.CreateControllerFetcher(apiVersion, controllerUrl, _overrideSrcIp, caCert, _connectionTimeout);
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            CheckInitialized();
            return _implementation.GetNextCaCertificate(claimsToken);
        }

        /// <summary>
        /// Usable before Initialize, since it builds its own short-lived fetcher rather than using
        /// _implementation.
        /// </summary>
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            // To ensure the search for a new CA certificate still compatible with old controllers,
            // always are used the latest controller API in the first place,
            // but if the controller does not support it, then it retries with
            // the controller supported maximum version.
            try
            {
                // Tries the newest version first; a 406 from the controller becomes
                // ControllerApiVersionIncompatibleException carrying its highest supported
                // version.
                return GetCaCertificate(controllerUrl, ApiVersionInUse);
            }
            catch (ControllerApiVersionIncompatibleException ex)
            {
                // Only one retry: if the lower version also fails, the exception reaches the
                // caller.
                return GetCaCertificate(controllerUrl, ex.MaxVersion);
            }
        }

        private string GetCaCertificate(ControllerUrl controllerUrl, int apiVersion)
        {
            //This function is the single place to create (and immediately dispose) a ControllerApi. It is used by GetCaCertificate where
            //_implementation is unknown.
            using IControllerFetcher fetcher = CreateFetcherImpl(controllerUrl, apiVersion, null);
            // Passes no CA certificate, since fetching the CA is the point of this call.
            fetcher.Connect();
            return fetcher.GetCaCertificate();
        }

        public ProviderNameObject GetIdentityProviderByName(string name)
        {
            CheckInitialized();
            return _implementation.GetProviderByName(name);
        }

        public ProviderNameObject GetIdentityProviderById(Guid id)
        {
            CheckInitialized();
            return _implementation.GetProviderById(id);
        }

        public string SignVpnCertificate(ClaimsToken token, string rsaPublicKey)
        {
            CheckInitialized();
            return _implementation.SignVpnCertificate(token, rsaPublicKey);
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            CheckInitialized();
            return _implementation.DownloadScripts(claimsToken, scriptsToDownload);
        }

        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            CheckInitialized();
            return _implementation.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            CheckInitialized();
            return _implementation.RefreshClaimsToken(claimsToken);
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            CheckInitialized();
            return _implementation.GetEnterPasswordClaimsToken(claimsToken, info);
        }
        
        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            CheckInitialized();
            return _implementation.GetOtpAuthenticationClaimsToken(claimsToken, info);
        }

        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string radiusState, int timeout)
        {
            CheckInitialized();
            return _implementation.OnBoardWithOtp(provider, claimsToken, deviceInfo, otp, radiusState, timeout);
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            CheckInitialized();
            return _implementation.InitializeOtpSeed(claimsToken, providerId, password);
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            CheckInitialized();
            return _implementation.InitializeOnBoardingOtpSeed(provider, deviceInfo);
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
        {
            CheckInitialized();
            return _implementation.Authorize(claimsToken, deviceClaimsToken);
        }

        public void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string hostname)
        {
            CheckInitialized();
            _implementation.UploadLogs(claimsToken, filePath, id, hostname);
        }

        /// <summary>
        /// Does nothing when not initialized, unlike the other calls, which throw.
        /// </summary>
        public void ResetConnection()
        {
            _implementation?.ResetConnection();
        }
    }
}
