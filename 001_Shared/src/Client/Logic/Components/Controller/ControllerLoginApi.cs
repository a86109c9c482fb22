/*
 * Runs a client's login against a controller and turns API failures into user-facing
 * ErrorMessageException or IOErrorMessageException errors. InitializeController stores the
 * controller URL, retrieves and checks the CA certificate against expected fingerprints, then
 * looks up the identity provider by name. Login then runs three steps in order: the claims token,
 * the entitlement tokens and the VPN certificate. The controller URL and identity provider live in
 * two fields that IsOperationValid checks, so a URL must be set before Login, and both must be set
 * before the OTP, entitlement and VPN steps. CleanUp, also reached through Dispose, clears tokens,
 * both fields and the API state.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using JetBrains.Annotations;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using AuthenticationDisplayMessages = Shared.Client.Resources.AuthenticationDisplayMessages;
using ErrorMessageException = Shared.Client.Logic.Exceptions.ErrorMessageException;
using IOErrorMessageException = Shared.Client.Logic.Exceptions.IOErrorMessageException;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Handles controller authentication API functions.
    /// </summary>
    public class ControllerLoginApi : IControllerLoginApi, IDisposable
    {
        private readonly ControllerApi controllerApi;
        private readonly ICertificateProvider controllerCertificateProvider;
        private readonly ISecureStorage secureStorage;
        private readonly ITokenProvider tokenProvider;
        /// <summary>
        /// Only passed through to RetrieveCaCertificate, where it controls whether the CA
        /// certificate must be present in system storage.
        /// </summary>
        private readonly bool requireCaCertificateInSystemStorage;

        /// <summary>
        /// Set by SetNewController before any network call and cleared by CleanUp; while null,
        /// IsOperationValid rejects every login step.
        /// </summary>
        private ControllerUrl? _controllerUrl;
        /// <summary>
        /// Set by InitializeController, replaced by Login with loginData's provider, and required
        /// by the OTP, entitlement and VPN steps.
        /// </summary>
        private IdentityProvider? _identityProvider;

        public ControllerLoginApi(
            ControllerApi controllerApi,
            ICertificateProvider certificateProvider,
            ISecureStorage secureStorage,
            ITokenProvider tokenProvider,
            bool requireCaCertificateInSystemStorage)
        {
            this.controllerApi = controllerApi;
            controllerCertificateProvider = certificateProvider;
            this.secureStorage = secureStorage;
            this.tokenProvider = tokenProvider;
            this.requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
        }

        /// <summary>
        /// Removes the claims token and authorization data from the token provider and clears the
        /// certificate provider's login tokens; Login calls this on each handled failure so a
        /// half-finished login leaves none of them behind.
        /// </summary>
        private void CleanLoginTokens()
        {
            tokenProvider.ClaimsToken = null;
            tokenProvider.AuthorizationData = null;
            controllerCertificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// Throws InvalidOperationException when no controller URL is set, and with checkAll also
        /// when no identity provider is set; it returns nothing and only guards.
        /// </summary>
        private void IsOperationValid(bool checkAll = false)
        {
            if (_controllerUrl == null)
            {
                Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }

            if (!checkAll)
            {
                return;
            }

            if (_identityProvider == null)
            {
                Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// True only once a URL and a provider are stored and the API reports itself initialized.
        /// </summary>
        public bool IsControllerInitialized()
        {
            return _controllerUrl != null && _identityProvider != null && controllerApi.IsInitialized;
        }

        /// <summary>
        /// Connects to a new controller and validates its CA. When SetNewController returns a
        /// freshly retrieved certificate, its lowercase SHA-256 thumbprint must match caFingerprint
        /// or nextCaFingerprint, and the matching value is returned in newCertificateFingerprint.
        /// When no new certificate comes back, the fingerprint check is skipped and only the
        /// provider lookup runs.
        /// </summary>
        public void InitializeController(ControllerUrl controllerUrl, string? caFingerprint, string? identityProviderName, [CanBeNull] string nextCaFingerprint, out IdentityProvider identityProvider, out string? newCertificate, out string? newCertificateFingerprint)
        {
            // Set first so it stays null whenever no new certificate was retrieved.
            newCertificateFingerprint = null;

            SetNewController(controllerUrl, out newCertificate);

            if (!string.IsNullOrEmpty(newCertificate))
            {
                // A new certificate with no expected fingerprint to compare against is rejected
                // rather than accepted.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                var controllerCertificateFingerprint = newCertificate!.GetSha256ThumbprintLower();
                if (!CheckFingerprints(controllerCertificateFingerprint, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
                {
                    // Reset because CheckFingerprints assigns nextCaFingerprint even when the
                    // comparison fails.
                    newCertificateFingerprint = null;
                    Log.Warn("CA fingerprint does not match the one from the URL. " + $"URL: {caFingerprint}, Controller: {controllerCertificateFingerprint}\n" + "Full Certificate: " + newCertificate);
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                Log.Info("CA fingerprint verified.");
            }

            // A name the controller does not know ends in an InvalidIdentityProvider error from
            // FetchIdentityProvider.
            identityProvider = FetchIdentityProvider(identityProviderName!);
            Log.Info("Identity Provider " + identityProviderName + " found.");
            _identityProvider = identityProvider;
        }

        public void ResetConnection()
        {
            controllerApi.ResetConnection();
        }

        /// <summary>
        /// Compares case-insensitively, first with the current fingerprint and then with the next
        /// one. For example, with controller 'ab12' and caFingerprint 'AB12' it returns true with
        /// caFingerprint; if only nextCaFingerprint matches, that value is returned. An empty next
        /// fingerprint never matches. On false, matchingFingerprint still holds nextCaFingerprint,
        /// so callers must ignore it.
        /// </summary>
        private static bool CheckFingerprints(string? caFingerprintOnController, string? caFingerprint, [CanBeNull] string? nextCaFingerprint, out string? matchingFingerprint)
        {
            if (caFingerprintOnController!.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
            {
                matchingFingerprint = caFingerprint;
                return true;
            }

            matchingFingerprint = nextCaFingerprint;
            return !string.IsNullOrEmpty(nextCaFingerprint) && caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Stores the URL first so later guards and log lines see it even when this method throws.
        /// It retrieves the CA certificate and then initializes the API, which turns retrieval,
        /// version, HTTP and IO failures into display errors.
        /// </summary>
        private void SetNewController(ControllerUrl? controllerUrl, out string? newCertificate)
        {
            _controllerUrl = controllerUrl;
            Log.Debug($"HostInfo '{controllerUrl}'");

            try
            {
                newCertificate = controllerCertificateProvider.RetrieveCaCertificate(controllerUrl!, controllerApi, secureStorage, requireCaCertificateInSystemStorage);

                try
                {
                    // When retrieval returned null, it falls back to the CA certificate the
                    // provider already holds.
                    controllerApi.Initialize(controllerUrl!, newCertificate ?? controllerCertificateProvider.CaCertificate!);
                }
                catch (CertificateInvalidException ex)
                {
                    // The retrieved certificate is discarded here. If the failure concerns the CA
                    // and the API can switch to its next CA certificate, the method completes with
                    // no new certificate, so InitializeController skips its fingerprint check.
                    // Otherwise the user sees InvalidCertificateError.
                    newCertificate = null;
                    if (!ex.CA || !controllerApi.MigrateNextCaCertificate())
                    {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                    }
                }
            }
            catch (ApiVersionIncompatibleException ex)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {ex.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException ex)
            {
                // Reached by certificate failures that the inner handler does not cover, such as
                // those raised during CA retrieval.
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException ex)
            {
                // Status codes below 500, for example 404, are read as the host not being a
                // controller; 500 and above are reported as an internal error.
                if (ex.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {ex.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException ex)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {ex.Message}");
                throw new IOErrorMessageException(ex.Message);
            }
        }

        /// <summary>
        /// A null contract means the controller has no provider of that name. The
        /// ErrorMessageException thrown for it is not an HttpException, so it passes the handler
        /// below unchanged.
        /// </summary>
        private IdentityProvider FetchIdentityProvider(string? identityProviderName)
        {
            try
            {
                var providerContract = controllerApi.FetchIdentityProviderByName(identityProviderName);
                if (providerContract == null)
                {
                    Log.Info("Identity Provider " + identityProviderName + " could not be found.");
                    throw new Logic.Exceptions.ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                }

                return IdentityProvider.CreateDefaultProviderFromContract(providerContract);
            }
            catch (HttpException ex)
            {
                if (ex.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {ex.StatusCode}.");
                    throw new Logic.Exceptions.ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                throw new Logic.Exceptions.ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Only the controller URL is required, because the provider is taken from loginData and
        /// overwrites the one found by InitializeController. Entitlement retrieval then needs that
        /// provider. Every handled failure calls CleanLoginTokens before it rethrows.
        /// </summary>
        public void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            IsOperationValid();
            _identityProvider = loginData.IdentityProvider;

            Log.Info("Logging in using '" + _identityProvider.Name + "'.");

            try
            {
                LoginController(loginData, displayMessages);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // An entitlement response with zero tokens from RetrieveEntitlementToken lands
                // here.
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ErrorMessageException)
            {
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {ex.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (OnBoardingOtpException)
            {
                // Rethrown unchanged so its OTP message and username reach the caller; tokens are
                // still cleared.
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException ex)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {ex.Message}");
                CleanLoginTokens();
                // The certificate error's own message is shown rather than a fixed display
                // message.
                throw new ErrorMessageException(ex.Message);
            }
        }

        /// <summary>
        /// Requires both the URL and the provider. After the OTP is validated, it skips the claims
        /// step and goes straight to entitlement and VPN retrieval. Its handlers do not call
        /// CleanLoginTokens.
        /// </summary>
        public void LoginWithOnBoardingOtp(LoginData loginData, string? otp, Func<bool> isCanceled)
        {
            IsOperationValid(true);

            try
            {
                // Validates against the stored identity provider and the on-boarding OTP seed
                // carried in loginData.
                var onBoardingResponse = controllerApi.ValidateOnBoardingOtp(_identityProvider!, loginData.OnBoardingOtpSeed!, otp!, isCanceled);
                if (onBoardingResponse == null)
                {
                    // The user canceled: only the on-boarding cookie was kept.
                    return;
                }

                AddPasswordWarningUserActionIfNeeded(loginData, onBoardingResponse.PasswordWarning);

                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // For SAML providers the NoEntitlementException propagates as is; other providers
                // get the NoEntitlementToken display message.
                if (loginData.IdentityProvider is SamlProvider)
                {
                    throw;
                }

                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {ex.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException ex)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {ex.Message}");
                throw new ErrorMessageException(ex.Message);
            }
        }

        /// <summary>
        /// Does not call IsOperationValid, and an unknown name returns null instead of raising an
        /// error.
        /// </summary>
        public ProviderNameObject? GetProviderDetails(string providerName)
        {
            Log.Info($"Fetching provider details for '{providerName}'.");

            return controllerApi.FetchIdentityProviderByName(providerName);
        }

        /// <summary>
        /// Clears the certificate provider's login tokens, requests a claims token for the provider
        /// and records any password warning. The catch order matters: each specific HTTP exception
        /// must precede the general HttpException handler.
        /// </summary>
        private void LoginController(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);
            controllerCertificateProvider.CleanLoginTokens();

            try
            {
                var response = controllerApi.UpdateClaimsToken(loginData.IdentityProvider);
                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (CertificateInvalidException ex)
            {
                // When the CA was rejected and the API can switch to its next CA, the claims
                // request is retried once. A failure on that retry is not caught by the sibling
                // handlers and propagates to Login.
                if (!ex.CA || !controllerApi.MigrateNextCaCertificate())
                {
                    throw;
                }

                var response = controllerApi.UpdateClaimsToken(loginData.IdentityProvider);
                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (HttpSeeOtherException)
            {
                // This exception has to be captured here in a separate catch block or it will be captured
                // in the next HttpException, and therefore it will not be thrown on to the function that calls login.
                throw;
            }
            catch (HttpNotAcceptableException ex)
            {
                // A not-acceptable response is treated as an API version mismatch, which Login
                // turns into ApiIncompatibleError.
                throw new ApiVersionIncompatibleException(ex.Message, ex);
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {ex.Message}");

                throw new IOErrorMessageException(ex.Message);
            }
            catch (HttpUnauthorizedException)
            {
                // _identityProvider is the provider Login just took from loginData, so this
                // discards that provider's token before reporting the failure.
                _identityProvider!.DiscardToken(true);

                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException ex)
            {
                // The precondition-failed body is parsed as an on-boarding error. When it asks for
                // an OTP, an OnBoardingOtpException carries the OTP message and username up to
                // Login.
                var restApiError = Serializer.ToObject<OnBoardingRestErrorContract>(ex.Body!);

                if (restApiError.OtpRequired)
                {
                    throw new OnBoardingOtpException
                    {
                        OtpMessage = restApiError.OtpMessage,
                        Username = restApiError.Username
                    };
                }

                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. {restApiError.Message}");
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (CryptographicException ex)
            {
                // Cryptographic, argument and JSON format errors all become display errors; only
                // the argument error appends its message to the contact-administrator text.
                throw new ErrorMessageException(ex.Message);
            }
            catch (ArgumentException ex)
            {
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + ex.Message + ")");
            }
            catch (FormatException ex)
            {
                Log.Error($"JSON parsing error. {ex}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// A null warning adds nothing; otherwise a consumable with the warning's message and
        /// expiry is queued on loginData.
        /// </summary>
        private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract passwordWarning)
        {
            if (passwordWarning != null)
            {
                loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message!, passwordWarning.Expires));
            }
        }

        /// <summary>
        /// Requires both the URL and the provider. A response with zero tokens throws
        /// NoEntitlementException, which this method does not catch. One or more tokens copy the
        /// message of the day and the keep-signed-in setting into loginData.
        /// </summary>
        private void RetrieveEntitlementToken(LoginData loginData)
        {
            IsOperationValid(true);

            try
            {
                Log.Info("Getting entitlement tokens for the first time.");
                var authorizationData = controllerApi.UpdateEntitlementTokens();

                if (authorizationData.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    UpdateLoginData(loginData, authorizationData);
                }
                else
                {
                    Log.Info("No entitlement token could be retrieved during login.");
                    throw new NoEntitlementException();
                }
            }
            catch (IOException ex)
            {
                Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed. Reason: {ex.Message}");
                throw new IOErrorMessageException(ex.Message);
            }
            catch (HttpLicenseException)
            {
                // Caught before the general HttpException so that a reached license limit gets its
                // own message.
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                throw new ErrorMessageException(DisplayMessages.LicenseError);
            }
            catch (HttpException ex)
            {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                // Other HTTP rejections show the exception's own message.
                throw new ErrorMessageException(ex.Message);
            }
            catch (FormatException ex)
            {
                Log.Error($"JSON parsing error. {ex}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
            catch (InvalidClaimsTokenException ex)
            {
                Log.Warn("Claims token update failed: " + ex.Message);
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
        {
            // A null or empty message of the day adds no consumable.
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(authorizationData.MessageOfTheDay));
            }

            // Becomes null when the response has no client settings, overwriting any earlier
            // value.
            loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
        }

        /// <summary>
        /// A false result from the API is treated as a failed login. The ErrorMessageException
        /// thrown for it is not caught here and goes straight to the caller.
        /// </summary>
        private void UpdateVpnToken()
        {
            IsOperationValid(true);

            try
            {
                Log.Info("Updating vpn certificate.");
                var updated = controllerApi.UpdateVpnCertificate();
                if (updated)
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                }
                else
                {
                    Log.Info("Vpn certificate could not be retrieved during login.");
                    throw new ErrorMessageException(DisplayMessages.LoginFailed);
                }
            }
            catch (IOException ex)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed. Reason: {ex.Message}");
                throw new IOErrorMessageException(ex.Message);
            }
            catch (HttpException ex)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                throw new ErrorMessageException(ex.Message);
            }
        }

        public IOtpSeed? InitializeOnBoardingOtpSeed()
        {
            // Uses the provider stored by InitializeController or Login.
            return controllerApi.InitializeOnBoardingOtpSeed(_identityProvider!);
        }

        /// <summary>
        /// After this call IsControllerInitialized is false and IsOperationValid rejects login
        /// steps until InitializeController runs again.
        /// </summary>
        public void CleanUp()
        {
            CleanLoginTokens();

            _controllerUrl = null;
            _identityProvider = null;
            controllerApi.CleanUp();
        }

        public void Dispose()
        {
            // Disposal does exactly what CleanUp does.
            CleanUp();
        }
    }
}
