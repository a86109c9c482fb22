/*
 * Builds the name under which a controller's certificate is stored by joining the distinguished
 * name and the controller host with "@".
 */
using Microsoft.Win32;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerCertificate
    {
        public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
        {
            return distinguishedName + "@" + controllerUrl.Url.Host;
        }
    }
}
