/*
 * Merges two sources of app shortcuts into the AppShortcutStore. Entitlement shortcuts are rebuilt
 * whenever the token provider reports new entitlement tokens. Gateway shortcuts are read per site
 * from SitesLogic's sources whenever Process is called. Each change rebuilds the whole merged list
 * and replaces the store's contents. The constructor subscribes at once, and Dispose unhooks the
 * event and empties the store.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Keeps the app shortcuts of a session: those its entitlements offer, also once they are
/// renewed, and those the gateways report.
/// </summary>
public class ClientAppLogic : IDisposable
{
    private readonly ITokenProvider _tokenProvider;
    private readonly SitesLogic _sitesLogic;
    private readonly AppShortcutStore _appShortcutStore;
    /// <summary>
    /// Replaced as a whole list on every parse, not merged.
    /// </summary>
    private List<AppShortcut> _entitledShortcuts = new();
    /// <summary>
    /// Keyed by site name; a site's list is replaced only when its source reports an update.
    /// </summary>
    private readonly Dictionary<string, List<AppShortcut>> _gatewayShortcuts = new();

    public ClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic, AppShortcutStore appShortcutStore)
    {
        _tokenProvider = tokenProvider;
        _sitesLogic = sitesLogic;
        _appShortcutStore = appShortcutStore;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
    }

    public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements)
    {
        // A shortcut without an Id gets site and shortcut name, so site "hq" and name "Mail" give
        // "hq/Mail". Null siteEntitlements yields an empty list, which still publishes.
        _entitledShortcuts = (siteEntitlements ?? [])
                             .SelectMany(site => site.Entitlements.SelectMany(entitlement => entitlement.AppShortcuts.Select(shortcut => new AppShortcut
                             {
                                 Id = shortcut.Id ?? $"{site.SiteName}/{shortcut.Name}",
                                 Name = shortcut.Name,
                                 Url = shortcut.Url,
                                 SiteName = site.SiteName
                             })))
                             .ToList();
        Publish();
    }

    /// <summary>
    /// Takes in the apps the gateways reported since the last call.
    /// </summary>
    public void Process()
    {
        var changed = false;
        foreach (var (siteName, source) in _sitesLogic.ClientAppSources)
        {
            // A source not marked Updated keeps its earlier shortcuts.
            if (!source.Updated)
            {
                continue;
            }

            // Gateway ids are always site name and app key joined by "/", and a missing name falls
            // back to the key.
            _gatewayShortcuts[siteName] = source.ReadApps()
                                                .Select(app => new AppShortcut { Id = $"{siteName}/{app.Key}", Name = app.Value.Name ?? app.Key, Url = app.Value.Url, SiteName = siteName })
                                                .ToList();
            changed = true;
        }

        // The store is only touched when at least one site changed.
        if (changed)
        {
            Publish();
        }
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
        // Empties the store, so none of this instance's shortcuts stay visible.
        _appShortcutStore.Replace([]);
    }

    /// <summary>
    /// Null AuthorizationData clears the entitlement shortcuts through the null handling in
    /// ParseEntitlementToken.
    /// </summary>
    private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData) => ParseEntitlementToken(authorizationData?.SiteEntitlements);

    private void Publish()
    {
        // Entitlement shortcuts come first, and First keeps the earliest of each Id. So an
        // entitlement "hq/Mail" and a gateway app with key "Mail" at site "hq" leave only the
        // entitlement's entry.
        _appShortcutStore.Replace(_entitledShortcuts.Concat(_gatewayShortcuts.Values.SelectMany(shortcuts => shortcuts))
                                                   .GroupBy(shortcut => shortcut.Id)
                                                   .Select(group => group.First()));
    }
}
