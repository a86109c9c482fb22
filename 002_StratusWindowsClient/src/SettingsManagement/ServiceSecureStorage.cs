using System.Collections.Generic;
using Stratus.WindowsClient.Resources;
using Credentials = Shared.Client.Tokens.Credentials;

namespace Stratus.WindowsClient.SettingsManagement;

/// <summary>
/// Implements a secure storage for the service in the machine profile.
/// </summary>
public class ServiceSecureStorage : SecureStorage
{
    /// <summary>
    /// Profiles are kept in the service profile file, separate from the per-user file.
    /// </summary>
    public ServiceSecureStorage(Shared.Cryptography.Interface.Certificate.ICertificateManager certificateManager, Keychain keychain) 
        : base(certificateManager, keychain, profileStorage: ProgramPaths.GetLocalServiceProfilePath())
    {
    }
    
    // The Service has the same credentials/smartcard pin information
    public override Credentials? FetchCredentials(string id) => base.FetchCredentials(string.Empty);

    // The Service has the same credentials/smartcard pin information
    public override void StoreCredentials(Credentials credentials, string id) => base.StoreCredentials(credentials, string.Empty);

    // The Service has the same credentials/smartcard pin information
    public override void RemoveCredentials(string id) => base.RemoveCredentials(string.Empty);

    // Configurate callers will be on the correct profile
    public override IEnumerable<(string configuringCollectiveIdentifier, string configurationJson)>
        GetAndDeleteProfileConfigurations() => null;

    /// <summary>
    /// Deliberately stores nothing, since the service has no profile configurations.
    /// </summary>
    public override void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data)
    {
    }
}
