using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The configuration a service was given through the configurator.
/// </summary>
public interface IConfiguratorManager
{
    /// <summary>
    /// The configured credentials, or null.
    /// </summary>
    Credentials GetCredentials();
}
