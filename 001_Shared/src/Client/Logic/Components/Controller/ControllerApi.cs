/*
 * Wraps a ControllerCoreApi instance and adds the client-side state handling around its requests:
 * on-boarding cookies are read from and written to secure storage, and claims, authentication and
 * authorization data are pushed into the token provider. Authentication paths run through
 * UpdateClaimsToken or ValidateOnBoardingOtp into HandlePostAuthentication, which hands off to
 * RunDeviceClaimsUpdate. That step caches the on-demand claims and script checksums so
 * StartScheduledDeviceClaimUpdate can rerun the same update later. Transport and HTTP failures are
 * turned into ErrorMessageException, ErrorMessage or dedicated exceptions carrying display text. A
 * CA certificate rejection can trigger MigrateNextCaCertificate, which reinitializes the core API
 * with the next stored CA and migrates profiles and storage before one retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Wrapper class for the current controller-api instance.
    /// </summary>
    public class ControllerApi : IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        /// <summary>
        /// All controller requests go through this core API; it is created in the constructor and
        /// holds the controller URL and CA certificate that Initialize or MigrateNextCaCertificate
        /// give it.
        /// </summary>
        private readonly ControllerCoreApi _coreApi;
        private readonly ISecureStorage _secureStorage;
        private readonly Setup.Setup _setup;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;
        /// <summary>
        /// Raised only from UpdateEntitlementTokens, when authorization returns no tokens but
        /// carries profile settings that are both controlled by admin and forced.
        /// </summary>
        public event Action<ProfileSettingsContract> OnForceProfileSettings;
        /// <summary>
        /// Cached by RunDeviceClaimsUpdate from the last successful authentication; until then it
        /// is null, and StartScheduledDeviceClaimUpdate passes it on as it is.
        /// </summary>
        private List<OnDemandClaimContract> _onDemandClaims;
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;
        public bool IsInitialized => _coreApi.IsInitialized;

        public ControllerApi(ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider,
            ICertificateProvider certificateProvider, ITokenProvider tokenProvider, Setup.Setup setup,
            IDeviceClaimsHandler deviceClaimsHandler, OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
        {
            // The core API is constructed uninitialized here; Initialize must supply a controller
            // URL and CA certificate before requests can succeed.
            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _deviceClaimsHandler = deviceClaimsHandler;
            _secureStorage = secureStorage;
            _systemInformationProvider = systemInformationProvider;
            _setup = setup;
        }

        /// <summary>
        /// Clears both the core API connection state and the device claims handler, so cached
        /// device claims do not outlive the session.
        /// </summary>
        public void CleanUp()
        {
            _coreApi.CleanUp();
            _deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            _coreApi.ResetConnection();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            _coreApi.Initialize(controllerUrl, caCertificate);
        }

        /// <summary>
        /// Uses the CA certificate currently held by the certificate provider, so after
        /// MigrateNextCaCertificate has switched CAs this picks up the new one.
        /// </summary>
        public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
        {
            _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public ProviderNameObject FetchIdentityProviderByName(string name)
        {
            return _coreApi.GetIdentityProviderByName(name);
        }

        public ProviderNameObject FetchIdentityProviderById(Guid id)
        {
            return _coreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// Stores the lists before starting the update so a later scheduled update can reuse the
        /// same claims and checksums without a new authentication.
        /// </summary>
        private void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;

            _deviceClaimsHandler.StartDeviceClaimsUpdate(onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        public void StartScheduledDeviceClaimUpdate()
        {
            Log.Debug("Starting a scheduled device claim update");
            // The lambda reads _tokenProvider.ClaimsToken each time the handler calls it, so
            // downloads use whatever claims token is current at that moment, not the one from the
            // original authentication.
            _deviceClaimsHandler.StartDeviceClaimsUpdate(_onDemandClaims, _deviceScriptChecksums,
                (scriptsToDownload) => { return _coreApi.DownloadScripts(_tokenProvider.ClaimsToken, scriptsToDownload); });
        }

        /// <summary>
        /// Looks up a stored on-boarding cookie, requests a claims token, then records the result
        /// through HandlePostAuthentication and discards the provider's one-time token.
        /// </summary>
        public PostAuthenticationResponse UpdateClaimsToken(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            // The key can be null; then no cookie is fetched and HandlePostAuthentication derives
            // a key from the username in the returned claims token instead.
            string onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                _certificateProvider.CaCertificate,
                provider, _systemInformationProvider.DeviceInfo);
            string onBoardingCookie = null;
            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);
                // An empty stored cookie is normalized to null so the core API sees the same value
                // as when no cookie exists at all.
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var authenticationData = _coreApi.GetClaimsToken(provider, _systemInformationProvider.DeviceInfo,
                _tokenProvider.ClaimsToken, onBoardingCookie);
            // Must run before DiscardToken below; if GetClaimsToken throws, neither
            // HandlePostAuthentication nor DiscardToken is reached and the provider keeps its
            // token.
            var postAuthenticationResponse = HandlePostAuthentication(authenticationData, onBoardingKey);

            // The token object is consumed only once after the successful authentication. The subsequent call
            // to get the on-demand device claim token is done based on the token that we have stored in the token
            // provider.
            provider.DiscardToken();

            return postAuthenticationResponse;
        }

        /// <summary>
        /// Requests entitlement tokens with the current claims token and device claims token, logs
        /// what arrived, and stores the data only when at least one token came back.
        /// </summary>
        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");

            var authorizationData = _coreApi.Authorize(_tokenProvider.ClaimsToken, _deviceClaimsHandler.DeviceClaimsToken);

            // With a non-empty token list the data replaces the token provider's authorization
            // data; with zero tokens the previous authorization data stays and only a forced
            // profile is reported.
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");
                // A sorted set removes duplicates across site entitlements and orders the log
                // output; for example policy names "b", "a", "b" are logged as "a, b".
                var policyNames = new SortedSet<string>();
                foreach (var siteEntitlement in authorizationData.SiteEntitlements)
                {
                    Log.Info(siteEntitlement.ToEntitlementLogString());
                    policyNames.UnionWith(siteEntitlement.Entitlements.SelectMany(entitlement => entitlement.PolicyNames).ToHashSet());
                }

                Log.Info("Policies: " + string.Join(", ", policyNames));

                var ringfenceRules = authorizationData.RingfenceRules;
                // The null-conditional yields null for a missing list, and null > 0 is false, so a
                // null list is simply not logged.
                if (ringfenceRules?.Count > 0)
                {
                    Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
                }

                var proxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl;
                if (!string.IsNullOrEmpty(proxyAutoConfigUrl))
                {
                    var willNot = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{proxyAutoConfigUrl}' is received." +
                             $" It will {willNot} persist.");
                }

                var trustedNetworkCheckDnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(trustedNetworkCheckDnsSuffix))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{trustedNetworkCheckDnsSuffix}' is received.");
                }

                if (authorizationData.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {authorizationData.ClientSettings}");
                }

                if (authorizationData.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
                }

                if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
                }

                // Set only inside this branch, so a response with zero tokens never overwrites
                // earlier authorization data.
                _tokenProvider.AuthorizationData = authorizationData;
            }
            else
            {
                var profileSettings = authorizationData.ProfileSettings;
                // All three conditions are required; settings that are forced but not controlled
                // by admin, or the reverse, raise no event.
                if (profileSettings != null && profileSettings.ControlledByAdmin && profileSettings.Force)
                {
                    Log.Info(
                        $"Received profile configuration with authorization failure, usually triggered by a Stop Policy: {authorizationData.ProfileSettings}");
                    OnForceProfileSettings?.Invoke(authorizationData.ProfileSettings);
                }
            }

            // Runs whatever the token count, so a refreshed claims token from the controller is
            // kept even when authorization returned no entitlements.
            if (authorizationData.ClaimsToken != null)
            {
                _tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
            }

            return authorizationData;
        }

        /// <summary>
        /// Returns false without contacting the certificate provider when there is no distinguished
        /// name, and marks the claims token as expired so a new authentication is needed.
        /// </summary>
        public bool UpdateVpnCertificate()
        {
            Log.Info("Retrieving VPN certificate.");

            // A null claims token gives null here and takes the same expired path as an empty
            // name.
            var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            if (string.IsNullOrEmpty(distinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!RetrieveVpnCertificate())
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Dereferences the claims token without a null check, so it relies on UpdateVpnCertificate
        /// having confirmed a non-empty distinguished name first.
        /// </summary>
        private bool RetrieveVpnCertificate()
        {
            var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            // The storage name combines the controller URL with the distinguished name, so each
            // user on each controller gets a separate stored VPN certificate.
            var certificateName = ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl,
                distinguishedName);
            // Passes this instance as the fetcher, so the certificate provider can call back into
            // SignVpnCertificate and the CA methods below.
            return _certificateProvider.RetrieveVpnCertificate(this, _secureStorage, certificateName);
        }

        /// <summary>
        /// Stores any new on-boarding cookie, copies a password warning into the response, saves
        /// the authentication data and starts the device claims update.
        /// </summary>
        private PostAuthenticationResponse HandlePostAuthentication(AuthenticationData authenticationData,
            string onBoardingKey)
        {
            // When the caller had no key, a key is built from the authenticated username, so a
            // cookie received on a first login can still be stored.
            if (onBoardingKey == null)
            {
                string username = authenticationData.ClaimsToken.Info.Username;
                onBoardingKey =
                    ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, username,
                        _systemInformationProvider.DeviceInfo);
            }

            var response = new PostAuthenticationResponse();

            // Both are needed; a received cookie is dropped when no key could be derived, and an
            // existing stored cookie is kept when none is received.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                response.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                     $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                     $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");
            _tokenProvider.AuthenticationData = authenticationData;
            // This lambda captures authenticationData.ClaimsToken, the token from this
            // authentication, whereas the scheduled update reads the token provider each time.
            RunDeviceClaimsUpdate(authenticationData.OnDemandClaims, authenticationData.DeviceScriptChecksums,
                (scriptsToDownload) => { return _coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload); });

            return response;
        }

        public ClaimsToken RefreshClaimsToken()
        {
            return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
        }

        /// <summary>
        /// Switches to the next stored CA certificate for the controller host after an SSL
        /// rejection; returns false and clears the forced update flag when none is stored.
        /// </summary>
        public bool MigrateNextCaCertificate()
        {
            var controllerUrl = _coreApi.ControllerUrl;

            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. " +
                     "Trying the next CA certificate stored in the system.");
            var nextCaCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // The core API is reinitialized first so a caller that retries after a true result
            // already talks to the controller with the new CA.
            _coreApi.Initialize(controllerUrl, nextCaCertificate);
            Log.Info("Next CA certificate is in use. Migrating storage.");

            // Must run before the provider's CaCertificate is replaced, because it and the prefix
            // below read the current CA from the provider.
            MigrateProfilesCaFingerprints(nextCaCertificate);

            var currentPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            var nextPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            // Storage entries are moved from the current CA's on-boarding prefix to the next CA's
            // prefix for this host.
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, currentPrefix, nextPrefix);

            // Switch to the next CA certificate.
            _certificateProvider.CaCertificate = nextCaCertificate;
            // Flags that the VPN certificate must be renewed, since the previous one belongs to
            // the old CA.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;

            return true;
        }

        /// <summary>
        /// Returns true only when the core API produced a non-null seed; connection and HTTP
        /// failures are logged and give false, while other exception types propagate to the caller.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");
            otpSeed = null;
            try
            {
                // The password is sent only for a CredentialProvider; any other identity provider
                // gives null here.
                otpSeed = _coreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId,
                    (identityProvider as CredentialProvider)?.Credentials.Password);
                if (otpSeed != null)
                    return true;
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP seed initialization has failed. Reason: " + e.Message);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during OTP initialization has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Unlike InitializeOtpSeed this throws ErrorMessageException on failure, and a CA
        /// rejection gets exactly one retry after migrating to the next CA certificate.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (CertificateInvalidException ex)
            {
                // Rethrows when the rejection is not about the CA or no next CA is available; an
                // exception from the retry below is not handled by the sibling catch clauses,
                // since they belong to the same try.
                if (!ex.CA || !MigrateNextCaCertificate())
                    throw;
                return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP seed initialization has failed. Reason: " +
                          e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error(
                    "Request to controller during on-boarding OTP initialization has been rejected. " +
                    $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Sends the on-boarding OTP, retrying once after a CA migration, and returns null when the
        /// user canceled, or the post-authentication response otherwise.
        /// </summary>
        public PostAuthenticationResponse ValidateOnBoardingOtp(IdentityProvider identityProvider, IOtpSeed seed,
            string otp, Func<bool> isCanceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");

            try
            {
                var push = seed as PushOtp;
                // For a push seed that asks for the password, the credential password replaces the
                // entered OTP; other providers keep the OTP as given.
                if (push?.SendPassword == true && identityProvider is CredentialProvider credentialProvider)
                {
                    otp = credentialProvider.Credentials.Password;
                }

                // Only a RADIUS challenge supplies a state id and only a seed with a timeout
                // supplies one; otherwise null and 0 are sent.
                var stateId = (seed as RadiusChallenge)?.State;
                AuthenticationData authenticationData;
                try
                {
                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider, _tokenProvider.ClaimsToken,
                        _systemInformationProvider.DeviceInfo, otp, stateId, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                catch (CertificateInvalidException ex)
                {
                    if (!ex.CA || !MigrateNextCaCertificate())
                        throw;
                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider, _tokenProvider.ClaimsToken,
                        _systemInformationProvider.DeviceInfo, otp, stateId, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }

                // Computed after any CA migration above, so the key uses the CA certificate now in
                // effect.
                var key =
                    ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate,
                        identityProvider, _systemInformationProvider.DeviceInfo);
                // A canceled OTP still keeps the cookie so the next attempt can skip on-boarding;
                // when the key is null the cancel check is skipped and the full
                // post-authentication runs.
                if (isCanceled() && key != null)
                {
                    Log.Info(
                        "On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the authentication response but storing the on-boarding cookie.");
                    _secureStorage.StoreOnBoardingCookie(key, authenticationData.OnBoardingCookie);
                    return null;
                }

                Log.Info("Successfully on-boarded with OTP.");
                PostAuthenticationResponse response = HandlePostAuthentication(authenticationData, key);

                identityProvider.DiscardToken();

                return response;
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " +
                          e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e) when (e is not HttpPreconditionFailedException)
            {
                string message = null;
                if (e.StatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    // A 401 body is parsed as an authentication error; a Login failure type cannot
                    // be retried with another OTP, so the provider token is discarded and
                    // OnBoardingLoginException is thrown.
                    AuthenticationErrorContract error = Serializer.ToObject<AuthenticationErrorContract>(e.Body);
                    // Login error for on-boarding is not possible to recover from when there is a
                    // Login error. Since the first login was complete but SAML/OTP failed.
                    // Returns the discard LOGIN error message
                    if (error.FailureType == "Login")
                    {
                        Log.Info("On-boarding OTP authentication has failed because the initial authentication has expired.");

                        identityProvider.DiscardToken();
                        throw new OnBoardingLoginException();
                    }
                    else
                    {
                        message = error.Message;
                    }
                }

                // A RADIUS challenge with a non-empty state and a 401 or 500 needs a fresh
                // challenge; for example a 401 with state set throws RadiusReinitializeException
                // carrying the parsed message.
                bool reinit = !string.IsNullOrEmpty((seed as RadiusChallenge)?.State) &&
                              e.StatusCode is (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.InternalServerError;
                if (reinit)
                {
                    throw new RadiusReinitializeException(e, message);
                }

                Log.Warn("Request to controller during on-boarding OTP authentication has been rejected." +
                         $" Reason: (HTTP {e.StatusCode}) {e.Message}");

                // The invalid-input flag together with the seed type selects the display text, and
                // any server message from a 401 is passed along with it.
                bool invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, invalidInput), message);
            }
            catch (ArgumentException e)
            {
                // The argument error text is appended in parentheses to the administrator contact
                // message.
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Validate OTP (Send OTP) to controller.
        /// </summary>
        /// <param name="identityProvider">Identity Provider.</param>
        /// <param name="info">OTP request information.</param>
        /// <param name="isCanceled">Function that tells whether the OTP was canceled.</param>
        public void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");
            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // When the password is to be sent, a CredentialProvider supplies its password and any
            // other provider sends the literal "push".
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentialProvider)
                {
                    info.Otp = credentialProvider.Credentials.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                var claimsToken = _coreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);
                // Checked after the request, so a token obtained for a canceled OTP is dropped and
                // the token provider keeps its old claims token.
                if (isCanceled())
                {
                    Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix +
                             " but the OTP was canceled by user, so discarding it.");
                    return;
                }

                if (claimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix +
                             ".");

                    _tokenProvider.ClaimsToken = claimsToken;
                }
                else
                {
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP authentication has failed. Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                string message = null;
                // A 401 can mean a stop or an authentication error; its body is parsed as a REST
                // error to show the server's message.
                if (e.StatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    // Can be STOP or auth error.
                    message = Serializer.ToObject<RestErrorContract>(e.Body).Message;
                }

                // Here only a null state is excluded, so any non-null state with a 401 or 500
                // leads to a RADIUS reinitialization.
                bool reinit = info.State != null &&
                              e.StatusCode is (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.InternalServerError;
                if (reinit)
                {
                    throw new RadiusReinitializeException(e, message);
                }

                Log.Error(
                    $"Request to controller during OTP authentication has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                bool invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, invalidInput), message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn("Claims token update failed: " + e.Message);
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Reports failure through the return value and errorMessage instead of throwing for the
        /// handled exception types; on success errorMessage stays null.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;

            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                var claimsToken = _coreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);

                if (claimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with Password for " +
                             info.RemedyProperties.ClaimSuffix + ".");

                    _tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }
                else
                {
                    // A null claims token without an exception falls through to the false return
                    // with a generic internal error.
                    errorMessage = new ErrorMessage(DisplayMessages.InternalError);
                }
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller during Password authentication has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                var message = DisplayMessages.InternalError;
                // For invalid input the message depends on what was sent: a SAML token is checked
                // first, then signed data, then a plain password is assumed.
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        message = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        message = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        message = DisplayMessages.InvalidPassword;
                    }
                }

                errorMessage = new ErrorMessage(message);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during Password authentication has failed. Reason: " + e.Message);
                errorMessage = new ErrorMessage(e.Message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn("Claims token update failed: " + e.Message);
                errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
            }

            return false;
        }

        /// <summary>
        /// The zip file is deleted whether the upload succeeds or throws, so callers must not use
        /// the path afterwards.
        /// </summary>
        public void UploadLogs(string id, string hostname, string zipPath)
        {
            try
            {
                _coreApi.UploadLogs(_tokenProvider.ClaimsToken, zipPath, id, hostname);
            }
            finally
            {
                File.Delete(zipPath);
            }
        }

        /// <summary>
        /// Updates stored profiles from the current CA fingerprint to the next one; skipped when
        /// either certificate is null, because no fingerprint can be compared.
        /// </summary>
        private void MigrateProfilesCaFingerprints(string nextCaCertificate)
        {
            var nextCaFingerprint = nextCaCertificate?.GetSha256ThumbprintLower();
            var currentCaFingerprint = _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();
            if (nextCaFingerprint == null || currentCaFingerprint == null)
                return;

            _setup.MigrateProfilesCaFingerprints(currentCaFingerprint, nextCaFingerprint);
        }

        #region ICertificateClient

        /// <summary>
        /// Signs the given public key using the current claims token; called back by the
        /// certificate provider during RetrieveVpnCertificate.
        /// </summary>
        public string SignVpnCertificate(string rsaPublicKey)
        {
            return _coreApi.SignVpnCertificate(_tokenProvider.ClaimsToken, rsaPublicKey);
        }

        /// <summary>
        /// Queries the URL passed in rather than the one held by the core API.
        /// </summary>
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            return _coreApi.GetCaCertificate(controllerUrl);
        }

        public string GetNextCaCertificate()
        {
            // Asks for the next CA certificate using the current claims token.
            return _coreApi.GetNextCaCertificate(_tokenProvider.ClaimsToken);
        }

        #endregion
    }
}
