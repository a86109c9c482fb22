/*
 * Names the calls a client makes to a Controller, grouped around the claims token: connecting and
 * resetting the connection, reading CA certificates and identity providers, signing a VPN
 * certificate from a public key, downloading scripts, obtaining and upgrading claims tokens
 * through passwords, OTPs and onboarding, authorizing with device claims and uploading logs.
 * Almost every call after sign-in takes the current claims token as its first argument.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The requests a client makes to a Controller.
/// </summary>
public interface IControllerFetcher : IDisposable
{
    void Connect();

    void ResetConnection();

    string GetCaCertificate();

    /// <summary>
    /// Unlike GetCaCertificate, this call needs a claims token.
    /// </summary>
    string GetNextCaCertificate(ClaimsToken claimsToken);

    ProviderNameObject GetProviderByName(string name);

    ProviderNameObject GetProviderById(Guid id);

    string SignVpnCertificate(ClaimsToken claimsToken, string publicKey);

    List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);

    AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie);

    ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken);

    /// <summary>
    /// Both upgrade calls take the current claims token with the user's answer and return a claims
    /// token.
    /// </summary>
    ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info);

    ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info);

    /// <summary>
    /// extraTimeout lets the caller lengthen the wait for this onboarding call.
    /// </summary>
    AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout);

    IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password);

    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo);

    AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken);

    void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string hostname);
}
