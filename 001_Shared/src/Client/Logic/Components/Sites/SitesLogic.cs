/*
 * Keeps one gateway logic per configured site whose tunnel is up, matched to the gateway that
 * tunnel reaches, and drives them. SynchronizeSites is the periodic step: when the configuration
 * changed it reloads the site list and drops logics of sites no longer listed; then for each site
 * it drops a logic whose tunnel went down or moved to another gateway, creates one where a tunnel
 * is up and none exists, and processes them all. App sources are kept per site and are not removed
 * with the logics, so a recreated logic gets the same source.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Keeps one gateway logic for each site whose tunnel is up, with the gateway the tunnel is up with.
/// </summary>
public class SitesLogic(IGatewayLogicFactory gatewayLogicFactory, SiteStatusProvider siteStatusProvider) : IDisposable
{
    private readonly Dictionary<string, IGatewayLogic> _gatewayLogics = new();
    /// <summary>
    /// Replaced only when the configuration changes; between changes the last list stays in use.
    /// </summary>
    private List<Site> _sites = new();

    /// <summary>
    /// The apps each site's gateway reports, by site.
    /// </summary>
    public Dictionary<string, ClientAppSource> ClientAppSources { get; } = new();

    public LogicStatus Status { get; private set; } = LogicStatus.Working;

    public void SynchronizeSites(Types.Sites sites, bool configUpdated, Time currentTime)
    {
        if (configUpdated)
        {
            // A missing configuration yields an empty list, which drops every gateway logic in the
            // loop below.
            _sites = siteStatusProvider.SiteConfig?.Sites.ToList() ?? new List<Site>();
            // The keys are copied first because RemoveGatewayLogic removes from the dictionary
            // being enumerated.
            foreach (var removed in _gatewayLogics.Keys.Where(name => _sites.All(site => site.Name != name)).ToList())
            {
                RemoveGatewayLogic(removed);
            }
        }

        foreach (var site in _sites)
        {
            var up = sites.Statuses.TryGetValue(site.Name, out var status) && SiteStatusProvider.IsUp(status);
            var gatewayId = up ? siteStatusProvider.GetGatewayId(site.Name, status) : null;
            // Example: a logic for gateway A while the tunnel now reports gateway B is removed,
            // and the next step creates one for B in the same pass.
            if (_gatewayLogics.TryGetValue(site.Name, out var existing) && (!up || existing.GatewayName != gatewayId))
            {
                RemoveGatewayLogic(site.Name);
            }

            if (up && !_gatewayLogics.ContainsKey(site.Name))
            {
                if (!ClientAppSources.TryGetValue(site.Name, out var appSource))
                {
                    appSource = ClientAppSources[site.Name] = new ClientAppSource(site.Name);
                }

                var gatewayLogic = gatewayLogicFactory.CreateGatewayLogic(site.Name, gatewayId, $"[{site.Name}/{gatewayId}]", appSource);
                // A null from the factory leaves the site without a logic, so Status stays Working
                // and creation is tried again on the next call.
                if (gatewayLogic != null)
                {
                    _gatewayLogics[site.Name] = gatewayLogic;
                }
            }
        }

        foreach (var gatewayLogic in _gatewayLogics.Values)
        {
            gatewayLogic.Process(currentTime);
        }

        // Idle only when every site has a logic and none needs an update; three sites with two
        // logics stays Working.
        Status = _gatewayLogics.Count == _sites.Count && _gatewayLogics.Values.All(logic => !logic.NeedsUpdate)
                     ? LogicStatus.Idle
                     : LogicStatus.Working;
    }

    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        // Counts only sites in the current list whose logic reports connected; with no sites at
        // all the result is None.
        var connected = _sites.Count(site => _gatewayLogics.TryGetValue(site.Name, out var logic) && logic.IsConnected);
        if (connected == 0)
        {
            return SessionLogic.ConnectedSitesStatus.None;
        }

        return connected == _sites.Count ? SessionLogic.ConnectedSitesStatus.All : SessionLogic.ConnectedSitesStatus.Partially;
    }

    public List<Site> GetSites() => _sites.ToList();

    /// <summary>
    /// Tells the gateways of the fallback sites which sites are unreachable.
    /// </summary>
    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        // A null list of either kind counts as empty.
        foreach (var site in fallbackSites ?? [])
        {
            if (_gatewayLogics.TryGetValue(site, out var gatewayLogic))
            {
                gatewayLogic.NotifySitesUnreachableUpdated(unreachableSites ?? []);
            }
        }
    }

    public void Dispose()
    {
        // Keys are copied because each removal changes the dictionary.
        foreach (var site in _gatewayLogics.Keys.ToList())
        {
            RemoveGatewayLogic(site);
        }
    }

    private void RemoveGatewayLogic(string siteName)
    {
        Log.Debug($"Closing the gateway logic of site '{siteName}'.");
        // The dictionary indexer throws for an unknown site, so callers only pass existing keys.
        _gatewayLogics[siteName].Dispose();
        _gatewayLogics.Remove(siteName);
    }
}
