using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Service;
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

    public virtual void OpenBrowserAndNavigate(string url, bool saml = false, bool remedy = false, Guid? id = null)
    {
        if (!ProcessExecution.OpenUrl(url))
        {
            throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
        }
    }
}
