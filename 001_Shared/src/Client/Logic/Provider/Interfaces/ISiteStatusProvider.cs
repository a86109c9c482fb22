using Shared.Client.Logic.Components.Gateway.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void SiteConfigUpdatedDelegate(Components.Sites.Types.SiteConfig siteConfig);

/// <summary>
/// Knows the sites of a session: the configuration to deploy and the status reported back.
/// </summary>
public interface ISiteStatusProvider
{
    event SiteConfigUpdatedDelegate OnSiteConfigUpdated;

    bool Suspended { get; }

    Components.Sites.Types.SiteConfig SiteConfig { get; }

    Components.Sites.Types.Sites Sites { set; }

    bool ArePrerequisitesFulfilled();

    /// <summary>
    /// The gateways whose tunnels went down since the last call.
    /// </summary>
    List<DisconnectedGateway> PopDisconnectedSites();

    void SetAllSitesDisconnected();
}
