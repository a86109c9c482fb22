using Shared.Client.Tokens;
using Shared.Cryptography.Interface.Certificate;
using Stratus.WindowsClient.SettingsManagement;

namespace Stratus.WindowsClient.Plap.Configuration;

/*
 * Exception to normal storage of credentials. Need to hold credentials in memory, as we only
 * will get the credentials one time from the user.
 */
public class PlapSecureStorage : SecureStorage
{
    /// <summary>
    /// Never null here; the empty pair stands for "no credentials".
    /// </summary>
    private Credentials _credentials = NullCredentials;
    
    public PlapSecureStorage(ICertificateManager certificateManager, Keychain keychain) 
        : base(certificateManager, keychain, null)
    {
    }

    /// <summary>
    /// The username is ignored; only one set of credentials is held, whichever user it belongs to.
    /// </summary>
    public override bool HasCredentials(string? username)
    {
        return _credentials != null && !_credentials.IsNullOrEmpty();
    }

    public override Credentials FetchCredentials(string? username)
    {
        // Fetching is read-once: the stored credentials are cleared, so a second fetch returns the
        // empty pair.
        var value = _credentials;
        _credentials = NullCredentials;
        return value;
    }

    public override void StoreCredentials(Credentials credentials, string? username)
    {
        _credentials = credentials;
    }

    public override void RemoveCredentials(string? username)
    {
        _credentials = NullCredentials;
    }
    
    private static readonly Credentials NullCredentials = new(string.Empty, string.Empty);
}
