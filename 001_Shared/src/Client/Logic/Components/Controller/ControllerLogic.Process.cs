using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The controller round: the Controller connection, the token validities turned into the next
/// token update, and the certificates and device claims kept current.
/// </summary>
public partial class ControllerLogic
{
    /// <summary>
    /// A token this close to its expiry is renewed.
    /// </summary>
    private static readonly TimeSpan ExpiringMargin = TimeSpan.FromMinutes(5);

    private void InternalProcess(Time currentTime)
    {
        if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert && _controllerApi.IsInitialized)
        {
            _controllerApi.MigrateNextCaCertificate();
        }

        if (ShouldInitialize())
        {
            Log.Info($"Connecting to controller '{_controllerUrl}'.");
            _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
        }

        EvaluateTokenValidity();

        if (ShouldRefreshClaimsToken())
        {
            Log.Info("Refreshing the claims token.");
            _tokenProvider.ClaimsToken = _controllerApi.RefreshClaimsToken();
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }

        if (ShouldUpdateClaimsToken())
        {
            UpdateClaimsToken();
        }

        if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
        {
            StartTokenRenewal();
        }

        if (ShouldUpdateEntitlementToken())
        {
            _controllerApi.UpdateEntitlementTokens();
            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
        }

        if (ShouldUpdateVpnCertificate())
        {
            _controllerApi.UpdateVpnCertificate();
        }

        if (ShouldCheckNextCaCertificate())
        {
            _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
            _checkNextCaCertificate = false;
        }

        if (ShouldUpdateDeviceClaims(currentTime))
        {
            _updateDeviceClaimsRetryTimer.RestartTimer(currentTime);
            _controllerApi.StartScheduledDeviceClaimUpdate();
            if (_tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }
        }
    }

    /// <summary>
    /// Marks the tokens by their expiry and picks the update they need, unless one is under way:
    /// an expired claims token needs the user signed in again, an expiring one a refresh, an
    /// expiring entitlement token a new authorization.
    /// </summary>
    private void EvaluateTokenValidity()
    {
        var now = DateTime.UtcNow;
        var claimsToken = _tokenProvider.ClaimsToken?.Info;
        if (claimsToken != null && claimsToken.ExpirationTime != default)
        {
            if (claimsToken.ExpirationTime.ToUniversalTime() <= now)
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
            }
            else if (claimsToken.ExpirationTime.ToUniversalTime() - now < ExpiringMargin && _tokenProvider.ClaimsTokenValidity == TokenValidity.Valid)
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expiring;
            }
        }

        if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Valid
            && _tokenProvider.AuthorizationData?.Tokens.Exists(token => token.TokenInfo.ExpirationTime != default
                                                                         && token.TokenInfo.ExpirationTime.ToUniversalTime() - now < ExpiringMargin) == true)
        {
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
        }

        if (_tokenUpdateStatus != TokenUpdateStatus.NoUpdate)
        {
            return;
        }

        if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired && _identityProvider != null)
        {
            UpdateOrRenewClaimsToken();
        }
        else if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expiring)
        {
            _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
        }
        else if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid)
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }
    }

    /// <summary>
    /// Signs the user in again with what the identity provider holds. A Controller that asks for a
    /// second factor gets one from the user; one that refuses the sign-in signs the user out.
    /// </summary>
    private void UpdateClaimsToken()
    {
        try
        {
            HandleNewClaimsToken(_controllerApi.UpdateClaimsToken(_identityProvider));
        }
        catch (HttpPreconditionFailedException e)
        {
            var error = string.IsNullOrEmpty(e.Body) ? null : e.Body.ToObject<OnBoardingRestErrorContract>();
            if (error?.OtpRequired != true)
            {
                throw;
            }

            HandleLoginMfa(error);
        }
        catch (HttpUnauthorizedException)
        {
            Log.Warn($"Controller '{_controllerUrl}' refused the sign-in. Signing out.");
            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.LoginFailed));
        }
    }

    /// <summary>
    /// Renews the sign-in through the identity provider (a browser for SAML and OpenID Connect);
    /// once renewed, the claims token is updated with the new proof.
    /// </summary>
    private void StartTokenRenewal()
    {
        InitializeProviderHandler();
        _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
        if (_providerHandler.RenewToken(() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken, null, false, false))
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }
    }
}
