/*
 * Holds, read-only, what the Controller returns from a sign-in. That is the claims token, the
 * on-demand claims and device-script checksums the device must answer, the on-boarding cookie, the
 * DNS servers and search domains with the local-DNS blocking flag, the Windows network-profile
 * flag, any password warning, and the inactivity timeout settings. Every value comes from the
 * constructor and none can be changed afterwards. The lists are held as passed, so any of them can
 * be null.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// What a sign-in gives: the claims token and what the Controller asks of the device.
/// </summary>
public class AuthenticationData(
    ClaimsToken claimsToken,
    List<OnDemandClaimContract> onDemandClaims,
    List<DeviceScriptChecksumContract> deviceScriptChecksums,
    string onBoardingCookie,
    List<string> dnsServers,
    List<string> dnsSearchDomains,
    bool blockLocalDnsRequests,
    bool enforceWindowsNetworkProfileAsDomain,
    PasswordWarningContract passwordWarning,
    int inactivityTimeoutMinutes,
    bool networkInactivityTimeoutEnabled)
{
    public ClaimsToken ClaimsToken { get; } = claimsToken;
    public List<OnDemandClaimContract> OnDemandClaims { get; } = onDemandClaims;
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; } = deviceScriptChecksums;
    public string OnBoardingCookie { get; } = onBoardingCookie;
    public List<string> DnsServers { get; } = dnsServers;
    public List<string> DnsSearchDomains { get; } = dnsSearchDomains;
    public bool BlockLocalDnsRequests { get; } = blockLocalDnsRequests;
    public bool EnforceWindowsNetworkProfileAsDomain { get; } = enforceWindowsNetworkProfileAsDomain;
    public PasswordWarningContract PasswordWarning { get; } = passwordWarning;
    public int InactivityTimeoutMinutes { get; } = inactivityTimeoutMinutes;
    public bool NetworkInactivityTimeoutEnabled { get; } = networkInactivityTimeoutEnabled;
}
