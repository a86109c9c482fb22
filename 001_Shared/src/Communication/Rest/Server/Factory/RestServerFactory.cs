using System.Web;
using Shared.Client.Service;
using Shared.Http.Server;

namespace Shared.Communication.Rest.Server.Factory;

/// <summary>
/// Builds the HTTP servers through which browsers talk to the client.
/// </summary>
public static class RestServerFactory
{
    private const string AnswerTakenPage =
        "<!DOCTYPE html><html><body><p>The sign-in was passed to the client. You can close this window.</p></body></html>";

    /// <summary>
    /// A server (not yet started) that hands forms posted to the service's paths to the service,
    /// as ExternalProviderService describes.
    /// </summary>
    public static HttpServer CreateWwwFormRestServer(int port, ExternalProviderService service)
    {
        return new HttpServer(port, (method, target, contentType, body) =>
        {
            string path = target.Split('?')[0];
            if (path is not (ExternalProviderService.SamlPath or ExternalProviderService.OidcPath))
            {
                return (404, "text/plain", "Not found");
            }

            if (method != "POST")
            {
                return (405, "text/plain", "Method not allowed");
            }

            if (contentType?.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) != true)
            {
                return (415, "text/plain", "Form expected");
            }

            var fields = HttpUtility.ParseQueryString(body);
            var form = fields.AllKeys.Where(key => key != null).ToDictionary(key => key, key => fields[key]);
            return service.Receive(path, form)
                ? (200, "text/html; charset=utf-8", AnswerTakenPage)
                : (400, "text/plain", "No sign-in answer");
        });
    }
}
