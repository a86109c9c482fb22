namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The Controller's answer to a sign-in: the claims token and what the device must report.
/// </summary>
public class AuthenticationResponseContract
{
    public string ClaimsToken { get; set; }
    public List<OnDemandClaimContract> OnDemandClaims { get; set; }
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; }
    public string OnBoardingCookie { get; set; }
    public List<string> DnsServers { get; set; }
    public List<string> DnsSearchDomains { get; set; }
    public bool BlockLocalDnsRequests { get; set; }
    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }
    public PasswordWarningContract PasswordWarning { get; set; }
    public int InactivityTimeoutMinutes { get; set; }
    public bool NetworkInactivityTimeoutEnabled { get; set; }
}
