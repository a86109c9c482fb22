using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Sites;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Knows the sites of a session: the configuration to deploy, built from the entitlement tokens
/// and the sign-in's DNS settings and built anew when they or the certificates are renewed, and
/// the status the VPN driver reports back.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    private const string DefaultSpaMode = "TCP";
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly List<DisconnectedGateway> _disconnectedGateways = new();
    private Components.Sites.Types.Sites _sites = new();
    private bool _siteConfigUpdated;
    private bool _suspended;

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
        _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated += UpdateSiteConfig;
    }

    public event SiteConfigUpdatedDelegate OnSiteConfigUpdated;

    public bool Suspended
    {
        get => _suspended;
        set
        {
            _suspended = value;
            if (value)
            {
                SetAllSitesDisconnected();
            }
        }
    }

    public SiteConfig SiteConfig { get; private set; }

    public Components.Sites.Types.Sites Sites
    {
        set
        {
            foreach (var (siteName, status) in _sites.Statuses)
            {
                if (IsUp(status) && (!value.Statuses.TryGetValue(siteName, out var newStatus) || !IsUp(newStatus)))
                {
                    _disconnectedGateways.Add(new DisconnectedGateway(siteName, GetGatewayId(siteName, status)));
                }
            }

            _sites = value;
        }
    }

    /// <summary>
    /// The VPN may be up: the session is not suspended, and it has sites to deploy and a VPN
    /// certificate.
    /// </summary>
    public bool ArePrerequisitesFulfilled()
    {
        return !Suspended && SiteConfig is { Sites.Count: > 0 } && !string.IsNullOrEmpty(_certificateProvider.VpnCertificate)
               && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired;
    }

    public List<DisconnectedGateway> PopDisconnectedSites()
    {
        var disconnected = new List<DisconnectedGateway>(_disconnectedGateways);
        _disconnectedGateways.Clear();
        return disconnected;
    }

    public void SetAllSitesDisconnected()
    {
        foreach (var status in _sites.Statuses.Values)
        {
            status.Status = "disconnected";
        }
    }

    /// <summary>
    /// Builds the site configuration anew from the current tokens.
    /// </summary>
    public void UpdateSiteConfig()
    {
        var authentication = _tokenProvider.AuthenticationData;
        var authorization = _tokenProvider.AuthorizationData;
        SiteConfig = new SiteConfig
        {
            Sites = (authorization?.Tokens ?? []).Select(CreateSite).ToList(),
            DnsServers = authentication?.DnsServers,
            SearchDomains = authentication?.DnsSearchDomains,
            ProxyAutoConfigUrl = authorization?.ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = authorization?.ProxyAutoConfigPersist ?? false,
            ClientCertificate = _certificateProvider.VpnCertificate,
            CaCertificate = _certificateProvider.CaCertificate
        };
        _siteConfigUpdated = true;
        Log.Debug($"Site configuration with {SiteConfig.Sites.Count} site(s).");
        OnSiteConfigUpdated?.Invoke(SiteConfig);
    }

    /// <summary>
    /// The sites' status; true when the configuration changed since the last call.
    /// </summary>
    public bool GetSitesOnChange(out Components.Sites.Types.Sites sites)
    {
        sites = _sites;
        var updated = _siteConfigUpdated;
        _siteConfigUpdated = false;
        return updated;
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
        _certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated -= UpdateSiteConfig;
        OnSiteConfigUpdated = null;
    }

    private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData) => UpdateSiteConfig();

    public static bool IsUp(SiteStatus status) => status.Status is "connected" or "up";

    /// <summary>
    /// The id of the site's gateway that the status names, or that is at its address, as deployed.
    /// </summary>
    public string GetGatewayId(string siteName, SiteStatus status)
    {
        return status.GatewayId ?? SiteConfig?.Sites.Find(site => site.Name == siteName)?.Gateways
                                             .FirstOrDefault(gateway => gateway.Address == status.Host).Id ?? status.Host;
    }

    /// <summary>
    /// The site with the description and entitlement count that the session shows, so that showing
    /// them does not change what was deployed.
    /// </summary>
    private Site CreateSite(EntitlementToken token)
    {
        var site = SiteParser.CreateSite(token, GetSpa(token));
        site.Description = token.SiteInfo.Description;
        site.EntitlementCount = token.SiteEntitlements.Entitlements.Count;
        return site;
    }

    private SpaConfigWithMode GetSpa(EntitlementToken token)
    {
        var spa = _certificateProvider.GetSpa(token);
        return spa.Key == null ? null : new SpaConfigWithMode { Name = spa.Name, Key = spa.Key, Mode = DefaultSpaMode };
    }
}
