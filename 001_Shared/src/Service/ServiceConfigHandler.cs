using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service;

/// <summary>
/// What a service tells the configurator about its connection, and how it reloads its
/// configuration; a service kind words its status and errors its own way.
/// </summary>
public abstract class ServiceConfigHandler(StatusProvider statusProvider)
{
    protected virtual string GetError() => null;

    public virtual bool Suspended => statusProvider.Suspended;

    /// <summary>
    /// Forgets the profiles and sets up again from the configuration.
    /// </summary>
    public virtual void Reload()
    {
        statusProvider.ClearProfiles();
        statusProvider.SetupLogic.RetrieveSetupAsync();
    }

    protected virtual string GetConnectionStatus() => statusProvider.ConnectionStatus.ToString();

    /// <summary>
    /// Signs the session out, forgetting what it signed in with.
    /// </summary>
    public virtual void Logout() => statusProvider.Logout(true);

    public StatusResponseContract GetStatus(bool showDetails)
    {
        var error = GetError();
        return new StatusResponseContract
        {
            Status = Suspended ? "Suspended" : GetConnectionStatus(),
            Errors = string.IsNullOrEmpty(error) ? [] : [error],
            SiteDetails = showDetails ? GetSiteDetails() : null,
            ExtraInformation = string.IsNullOrEmpty(statusProvider.HelpUrl) ? [] : [$"Help: {statusProvider.HelpUrl}"]
        };
    }

    private List<SiteDetails> GetSiteDetails()
    {
        var entitlements = statusProvider.SessionDetailsHandler.GetEntitlementsContracts();
        return statusProvider.SessionDetailsHandler.SessionDetails.Sites.Select(site => new SiteDetails
        {
            Name = site.Name,
            Connected = statusProvider.ConnectionStatus == ConnectionStatus.Connected,
            Gateway = string.Join(", ", site.Gateways.Select(gateway => gateway.Id)),
            Entitlements = entitlements.Find(siteEntitlements => siteEntitlements.SiteName == site.Name)?.Entitlements
                                       .Select(entitlement => entitlement.Name).ToList()
        }).ToList();
    }
}
