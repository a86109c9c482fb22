using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The configuration a service was given through the configurator: the profile link, how it signs
/// in (credentials or a certificate) and its log level.
/// </summary>
public interface IConfiguratorManager
{
    /// <summary>
    /// The profile link the service connects to.
    /// </summary>
    Uri ControllerUrl { get; set; }

    /// <summary>
    /// The configured credentials, or null.
    /// </summary>
    Credentials GetCredentials();

    void StoreCredentials(Credentials credentials);

    void RemoveCredentials();

    /// <summary>
    /// Keeps a PKCS#12 certificate to sign in with; its name comes back.
    /// </summary>
    string StoreAuthenticationCertificate(byte[] pkcs12, string password);

    /// <summary>
    /// The name of the certificate the configurator imported, to sign in with.
    /// </summary>
    string AuthenticationCertificateName { get; set; }

    /// <summary>
    /// The certificate of the computer's store to sign in with, by its simple name.
    /// </summary>
    string LocalComputerCertificateName { get; set; }

    /// <summary>
    /// The log level name ("info", "debug", "trace"), or null for the default.
    /// </summary>
    string LogLevel { get; set; }

    /// <summary>
    /// Forgets the whole configuration.
    /// </summary>
    void Wipe();
}
