/*
 * Drives the client's periodic exchange with a controller. Process is gated by an increasing retry
 * timer; each pass runs InternalProcess and turns certificate, HTTP, I/O and parsing failures into
 * log entries or a switch of CA choice. A private TokenUpdateStatus field records which token step
 * is due next, and several predicates combine it with API initialization, token validity and
 * certificate state to decide what a pass may do. Callbacks handed to the user-action life cycle
 * for MFA and new claims tokens move that status forward.
 */
using System;
using JetBrains.Annotations;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        private readonly Types.ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        private ProviderHandler _providerHandler;
        private TokenUpdateStatus _tokenUpdateStatus;
        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly RetryTimer _controllerRetryTimer;
        private readonly RetryTimer _updateDeviceClaimsRetryTimer;
        private readonly ControllerApi _controllerApi;

        /// <summary>
        /// Starts true and is set true again by HandleNewClaimsToken; ShouldCheckNextCaCertificate
        /// reports it only once the API is initialized and a claims token exists.
        /// </summary>
        private bool _checkNextCaCertificate = true;

        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly bool _isService;

        /// <summary>
        /// NoUpdate is the default value, so a new instance starts with no token step due until
        /// some method assigns another state.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            TokenRenewalOngoing,
            RefreshClaimsToken,
            WaitingForMfa
        }

        public event LogoutDelegate OnLogout;

        public ControllerLogic(bool isService, Types.ControllerUrl controllerUrl, [CanBeNull] IdentityProvider identityProvider,
            ControllerApi controllerApi, UserActionLifeCycleLogic userActionLifeCycleLogic,
            ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
            ISiteStatusProvider siteStatusProvider, int updateDeviceClaimsFrequencySeconds)
        {
            _isService = isService;
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _siteStatusProvider = siteStatusProvider;
            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;
            // Both validities start as Valid, so ShouldUpdateEntitlementToken is not blocked by
            // claims validity until something else marks it.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
            // Both timers are built with the Inactive behavior. Process returns early until the
            // controller timer has timed out, and the device-claims period comes from the
            // constructor argument.
            _controllerRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Inactive);
            _updateDeviceClaimsRetryTimer = new RetryTimer(updateDeviceClaimsFrequencySeconds, RetryTimer.Behavior.Inactive);
            _certificateProvider = certificateProvider;
        }

        public void Dispose()
        {
            _controllerApi.CleanUp();
        }

        public void ResetRetryTimer()
        {
            Log.Info("Network should be back up. Let's reset the controller retry timer.");
            _controllerRetryTimer.Reset();
        }

        public void Process(Time currentTime)
        {
            if (!_controllerRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // The timer is restarted before the work. A pass that throws leaves it running, so
                // the next attempt waits on it; only a pass that completes reaches Reset.
                _controllerRetryTimer.RestartTimer(currentTime);
                InternalProcess(currentTime);
                _controllerRetryTimer.Reset();
            }
            catch (CertificateInvalidException e) when (e.CA)
            {
                if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}'" +
                              $" is not accepted with next CA. Will try with the old CA. Reason: {e.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                    return;
                }

                Log.Error($"SSL certificate of controller '{_controllerUrl}'" +
                          $" is not accepted. Will check next CA certificate. Reason: {e.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
            }
            catch (HttpNotAcceptableException e)
            {
                // This is the only failure passed to the caller, wrapped with the original kept as
                // the inner exception.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (HttpInternalServerError e)
            {
                // This and the catches below only log, so Process returns normally and the next
                // attempt waits on the retry timer.
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. " +
                          $"Message: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. " +
                          $"Reason: {e.Message}");
            }
            catch (System.IO.IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
            }
        }

        private void InitializeProviderHandler()
        {
            // Created once on first use and reused for later passes.
            if (_providerHandler == null)
            {
                _providerHandler = _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider);
            }
        }

        private void UpdateOrRenewClaimsToken()
        {
            // Dereferences _identityProvider, so callers need a non-null provider even though the
            // constructor accepts null.
            _tokenUpdateStatus = _identityProvider.RequireUiAction ?
                TokenUpdateStatus.StartTokenRenewal : TokenUpdateStatus.UpdateClaimsToken;
        }

        private void HandleLoginMfa(OnBoardingRestErrorContract onBoardingRestErrorContract)
        {
            Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
            // WaitingForMfa also makes ShouldUpdateVpnCertificate return false. The consumable
            // gets three callbacks: a new token goes to HandleNewClaimsToken, expiry to
            // HandleAuthenticationForMfaExpired, and the third raises OnLogout with false and an
            // internal-error message.
            _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;
            _userActionLifeCycleLogic.TokenRenewalResult();
            _userActionLifeCycleLogic.Consume(new RenewalMfaConsumable(onBoardingRestErrorContract.OtpMessage,
                HandleNewClaimsToken, HandleAuthenticationForMfaExpired, () =>
                {
                    OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InternalError));
                }));
        }

        private void HandleAuthenticationForMfaExpired()
        {
            // Puts the claims update back in the queue, so a later pass asks for the token again.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }

        private void HandleNewClaimsToken(PostAuthenticationResponse authResponse)
        {
            // No warning clears any pending PasswordExpirationAction requests; a warning is handed
            // on with its message and expiry instead.
            if (authResponse.PasswordWarning == null)
            {
                _userActionLifeCycleLogic.RemoveRequests(typeof(PasswordExpirationAction));
            }
            else
            {
                _userActionLifeCycleLogic.Consume(new PasswordWarningConsumable(authResponse.PasswordWarning.Message,
                    authResponse.PasswordWarning.Expires));
            }

            // A fresh claims token makes the entitlement update due and re-arms the next-CA check.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            _checkNextCaCertificate = true;
        }

        private bool ShouldInitialize()
        {
            // All three must hold: not yet initialized, a URL present and a CA certificate loaded.
            return !_controllerApi.IsInitialized && _controllerUrl != null && _certificateProvider.CaCertificate != null;
        }

        private bool ShouldRefreshClaimsToken()
        {
            // Claims refresh and update both need an initialized API and an identity provider;
            // each then matches exactly one status value.
            if (!_controllerApi.IsInitialized || _identityProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken()
        {
            if (!_controllerApi.IsInitialized || _identityProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        private bool ShouldUpdateEntitlementToken()
        {
            // Entitlement is fetched only while the claims token is Valid, not merely unexpired.
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        private bool TokenRenewalOngoingOrWaitingForMfa()
        {
            return _tokenUpdateStatus is TokenUpdateStatus.TokenRenewalOngoing or TokenUpdateStatus.WaitingForMfa;
        }

        private bool ShouldUpdateVpnCertificate()
        {
            // A VPN certificate is wanted when it is missing or forced by VpnCert, provided a
            // claims token exists and is not Expired. It is held back while renewal or the MFA
            // wait is in progress.
            if (_controllerApi.IsInitialized
                && (_certificateProvider.VpnCertificate == null
                    || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert)
                && _tokenProvider.ClaimsToken != null
                && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired)
            {
                return !TokenRenewalOngoingOrWaitingForMfa();
            }

            return false;
        }

        private bool ShouldCheckNextCaCertificate()
        {
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _checkNextCaCertificate;
        }

        private bool ShouldUpdateDeviceClaims(Time time)
        {
            // Device claims are sent only when the site is not suspended, the claims token has not
            // expired and the timer has run out.
            return !_siteStatusProvider.Suspended &&
                   _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
                   _updateDeviceClaimsRetryTimer.HasTimedOut(time);
        }

        public void ResetDeviceClaimUpdateTimer()
        {
            _updateDeviceClaimsRetryTimer.Reset();
        }

        private void RequestClaimsTokenUpdate()
        {
            // Assigns the status unconditionally, replacing any renewal or MFA wait already
            // recorded.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }
    }
}
