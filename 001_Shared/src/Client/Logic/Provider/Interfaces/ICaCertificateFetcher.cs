using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Fetches the CA certificates (base64 DER) of a Controller.
/// </summary>
public interface ICaCertificateFetcher
{
    string GetCaCertificate(ControllerUrl controllerUrl);

    string GetNextCaCertificate();
}
