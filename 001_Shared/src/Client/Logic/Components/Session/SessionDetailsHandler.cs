using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Keeps the <see cref="SessionDetails"/> of a session up to date from its tokens, sites and
/// suspension, and tells when they change.
/// </summary>
public class SessionDetailsHandler
{
    private List<SiteEntitlements> _siteEntitlements = new();
    private string _sitesJson;

    public event Action OnSessionDetailsUpdated;
    public event Action OnWebStatusUpdated;
    public event Action<List<string>, List<string>> OnSitesUnreachableUpdated;

    public SessionDetails SessionDetails { get; private set; } = new();

    public void OnNewClaimsToken(AuthenticationData authenticationData)
    {
        SessionDetails.Username = authenticationData?.ClaimsToken?.Info?.Username;
        SessionDetails.ClaimsTokenExpiration = authenticationData?.ClaimsToken?.Info?.ExpirationTime;
        SessionDetails.ClaimsTokenExpired = false;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnClaimsTokenExpired()
    {
        SessionDetails.ClaimsTokenExpired = true;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnNewEntitlementTokens(AuthorizationData authorizationData)
    {
        _siteEntitlements = authorizationData?.SiteEntitlements ?? new List<SiteEntitlements>();
        OnSessionDetailsUpdated?.Invoke();
    }

    public void Suspend(bool byPolicy)
    {
        SessionDetails.Suspended = true;
        SessionDetails.SuspendedByPolicy = byPolicy;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void Resume()
    {
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        OnWebStatusUpdated?.Invoke();
    }

    /// <summary>
    /// Called on every pass of the session; the details change only when the sites do.
    /// </summary>
    public void UpdateSites(List<Site> sites)
    {
        var sitesJson = (sites ?? []).ToJson();
        if (sitesJson == _sitesJson)
        {
            return;
        }

        _sitesJson = sitesJson;
        SessionDetails.Sites = sites ?? new List<Site>();
        OnSessionDetailsUpdated?.Invoke();
    }

    /// <summary>
    /// The entitlements of every site, as the Controller granted them.
    /// </summary>
    public List<SiteEntitlements> GetEntitlementsContracts() => _siteEntitlements;

    public void CleanUp()
    {
        SessionDetails = new SessionDetails();
        _siteEntitlements = new List<SiteEntitlements>();
        _sitesJson = null;
        OnSessionDetailsUpdated?.Invoke();
    }
}
