using Shared.Client.Logic.Components.Controller.Types;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Ssl;

namespace Shared.Client.Logic.Components.Controller.Factory;

/// <summary>
/// Builds the Controller's REST client: a RestFetcher over an SslSocket to the Controller URL (CA
/// pinned to caCert unless it is null, SPA knock from the URL's SpaConfig, overrideSrcIp as the
/// source address, connectionTimeout in seconds). The API version goes into every request as
/// "Accept: application/vnd.stratus.v{apiVersion}+json"; a Controller that does not speak it
/// answers 406 with NotAcceptableRestErrorContract (its highest version).
/// </summary>
public class ControllerFetcherFactory
{
    public IControllerFetcher CreateControllerFetcher(int apiVersion, ControllerUrl controllerUrl, string overrideSrcIp, string caCert, int connectionTimeout)
    {
        var socket = new SslSocket(controllerUrl.Url, caCert, controllerUrl.Spa, overrideSrcIp, connectionTimeout, "Controller");
        return new ControllerFetcher(new RestFetcher(socket, controllerUrl.Url.Authority, $"application/vnd.stratus.v{apiVersion}+json"));
    }
}
