using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Holds the tokens of a session and tells when they change.
/// </summary>
public interface ITokenProvider
{
    event Action<AuthenticationData> OnClaimsTokenUpdated;
    event Action OnClaimsTokenExpired;
    event Action<AuthorizationData> OnEntitlementTokensUpdated;

    ClaimsToken ClaimsToken { get; set; }

    /// <summary>
    /// Setting it also sets <see cref="ClaimsToken"/>.
    /// </summary>
    AuthenticationData AuthenticationData { get; set; }

    AuthorizationData AuthorizationData { get; set; }

    TokenValidity ClaimsTokenValidity { get; set; }

    TokenValidity EntitlementTokensValidity { get; set; }

    EntitlementToken GetEntitlementToken(string siteName);

    /// <summary>
    /// Marks the claims token with this id for renewal; false when it is not the current one.
    /// </summary>
    bool RefreshClaimsToken(string tokenId);

    /// <summary>
    /// Sets the time left of the token with this id (0: renew now); false when no token has it.
    /// </summary>
    bool UpdateTokenId(string tokenId, int timeLeft);

    void CleanUp();
}
