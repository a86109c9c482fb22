using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using System.Net.Sockets;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Http.Server;
using Shared.Utility;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Runs sign-ins that happen in the browser (SAML, OpenID Connect): the browser is opened on the
/// identity provider, which sends the user back to a small HTTP server of the client.
/// </summary>
public abstract class ExternalAuthenticationHandler
{
    /// <summary>
    /// The HTTP server that receives the identity provider's answers for the service.
    /// </summary>
    protected abstract HttpServer CreateHttpServer(ExternalProviderService service);

    /// <summary>
    /// Starts the platform's HTTP server for the service; the caller stops it.
    /// </summary>
    public HttpServer StartHttpServer(ExternalProviderService service)
    {
        var server = CreateHttpServer(service);
        try
        {
            server.Start();
            return server;
        }
        catch (SocketException ex)
        {
            Log.Warn($"Cannot listen for the identity provider's answer: {ex.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    public virtual void OpenBrowserAndNavigate(string url, bool saml = false, bool remedy = false, Guid? id = null)
    {
        if (!ProcessExecution.OpenUrl(url))
        {
            throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
        }
    }
}
