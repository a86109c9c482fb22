using Shared.Client.Logic.Components.ClientApps;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// Creates the gateway logic of a site's gateway.
/// </summary>
public interface IGatewayLogicFactory
{
    /// <summary>
    /// Null when the session is not entitled to the site or the site has no such gateway.
    /// </summary>
    IGatewayLogic CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource);

    int GetNumberOfGateways(string siteId);
}
