using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds the tokens of a session. New tokens are valid; a token whose id is reported as expiring
/// (by a gateway, or by its time running out) is marked for renewal.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private ClaimsToken _claimsToken;
    private AuthenticationData _authenticationData;
    private AuthorizationData _authorizationData;
    private TokenValidity _claimsTokenValidity = TokenValidity.Valid;

    public event Action<AuthenticationData> OnClaimsTokenUpdated;
    public event Action OnClaimsTokenExpired;
    public event Action<AuthorizationData> OnEntitlementTokensUpdated;

    public ClaimsToken ClaimsToken
    {
        get => _claimsToken;
        set
        {
            SetClaimsToken(value);
            // Cleared (a sign-in failed or was dropped): the session has no user any more.
            if (value == null && _authenticationData != null)
            {
                AuthenticationData = null;
            }

            // A claims token renewed within the session (a refresh, a remedy's answer) is told as a
            // sign-in's is, so the gateways and the session details get it.
            if (value != null && _authenticationData is { } data && data.ClaimsToken != value)
            {
                _authenticationData = new AuthenticationData(value, data.OnDemandClaims, data.DeviceScriptChecksums, data.OnBoardingCookie,
                    data.DnsServers, data.DnsSearchDomains, data.BlockLocalDnsRequests, data.EnforceWindowsNetworkProfileAsDomain,
                    data.PasswordWarning, data.InactivityTimeoutMinutes, data.NetworkInactivityTimeoutEnabled);
                OnClaimsTokenUpdated?.Invoke(_authenticationData);
            }
        }
    }

    public AuthenticationData AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            SetClaimsToken(value?.ClaimsToken);
            OnClaimsTokenUpdated?.Invoke(value);
        }
    }

    private void SetClaimsToken(ClaimsToken value)
    {
        _claimsToken = value;
        if (value != null)
        {
            ClaimsTokenValidity = TokenValidity.Valid;
        }
    }

    public AuthorizationData AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            // Clearing the tokens (before a new sign-in) is no update.
            if (value != null)
            {
                EntitlementTokensValidity = TokenValidity.Valid;
                OnEntitlementTokensUpdated?.Invoke(value);
            }
        }
    }

    public TokenValidity ClaimsTokenValidity
    {
        get => _claimsTokenValidity;
        set
        {
            var expired = value == TokenValidity.Expired && _claimsTokenValidity != TokenValidity.Expired;
            _claimsTokenValidity = value;
            if (expired)
            {
                OnClaimsTokenExpired?.Invoke();
            }
        }
    }

    public TokenValidity EntitlementTokensValidity { get; set; } = TokenValidity.Valid;

    public EntitlementToken GetEntitlementToken(string siteName)
    {
        return _authorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteName);
    }

    public bool RefreshClaimsToken(string tokenId)
    {
        if (_claimsToken?.Info.TokenId != tokenId)
        {
            return false;
        }

        Log.Info($"Claims token [{tokenId}] is to be renewed.");
        ClaimsTokenValidity = TokenValidity.Expiring;
        return true;
    }

    /// <summary>
    /// A notice that the token is to be renewed: it becomes Expiring, unless it has expired already.
    /// </summary>
    public bool UpdateTokenId(string tokenId, int timeLeft)
    {
        if (_claimsToken?.Info.TokenId == tokenId)
        {
            Log.Info($"Claims token [{tokenId}] has {timeLeft}s left.");
            if (ClaimsTokenValidity != TokenValidity.Expired)
            {
                ClaimsTokenValidity = TokenValidity.Expiring;
            }

            return true;
        }

        if (_authorizationData?.Tokens.Exists(token => token.TokenInfo.TokenId == tokenId) == true)
        {
            Log.Info($"Entitlement token [{tokenId}] has {timeLeft}s left.");
            if (EntitlementTokensValidity != TokenValidity.Expired)
            {
                EntitlementTokensValidity = TokenValidity.Expiring;
            }

            return true;
        }

        return false;
    }

    public void CleanUp()
    {
        _claimsToken = null;
        _authenticationData = null;
        _authorizationData = null;
        _claimsTokenValidity = TokenValidity.Valid;
        EntitlementTokensValidity = TokenValidity.Valid;
    }
}
