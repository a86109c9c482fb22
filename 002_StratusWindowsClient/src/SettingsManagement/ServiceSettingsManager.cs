using System.Security.Cryptography;
using System.Text;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Stratus.WindowsClient.Plap.Configuration;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.SettingsManagement;

/// <summary>
/// The settings of a Windows service, given by an administrator through the configurator: the
/// profile link, the credentials, the log level, the computer's certificate and the imported one's
/// name are kept in the service's keychain entries. A service has no user at a UI, so the user's
/// choices are kept in memory only.
/// </summary>
public class ServiceSettingsManager : ISettingsManager, IConfiguratorManager
{
    private const string ProfileKey = "Profile";
    private const string ControllerUrlKey = "ControllerUrl";
    private const string LogLevelKey = "LogLevel";
    private const string LocalComputerCertificateNameKey = "LocalComputerCertificateName";
    private const string AuthenticationCertificateNameKey = "AuthenticationCertificateName";
    private const string UsernameKey = "Username";
    private const string PasswordKey = "Password";

    private readonly SecureStorage _secureStorage;
    private readonly Keychain _keychain;
    private bool _isService = true;

    public ServiceSettingsManager(SecureStorage secureStorage, Keychain keychain)
    {
        _secureStorage = secureStorage;
        _keychain = keychain;
    }

    public string Profile
    {
        get => _keychain.GetCustomValue(ProfileKey);
        set => Store(ProfileKey, value);
    }

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; } = [];

    public bool AutoStart { get; set; }

    public bool AutoSaml { get; set; }

    /// <summary>
    /// The configured credentials stay until the configuration is removed.
    /// </summary>
    public bool KeepCredentials { get; set; } = true;

    public bool PinCaching { get; set; }

    public bool NoIntroMessage { get; set; } = true;

    public bool IsService => _isService;

    public bool IsWeb => false;

    public List<string> DefaultProfiles { get; } = [];

    public Uri ControllerUrl
    {
        get => _keychain.GetCustomValue(ControllerUrlKey) is { Length: > 0 } url ? new Uri(url) : null;
        set => Store(ControllerUrlKey, value?.ToString());
    }

    public string ManagedAppConfig { get; set; }

    public string ScriptsPath => Path.Combine(Path.GetDirectoryName(ProgramPaths.GetLocalServiceProfilePath())!, "Scripts");

    public bool HasPendingVersionUpdate { get; set; }

    public TimeoutSettings TimeoutSettings { get; } = new();

    public UiControllerSettingsContract UiControllerSettings { get; set; }

    /// <summary>
    /// Naming a certificate of the computer's store also makes the sign-in look for certificates
    /// there.
    /// </summary>
    public string LocalComputerCertificateName
    {
        get => _keychain.GetCustomValue(LocalComputerCertificateNameKey);
        set
        {
            Store(LocalComputerCertificateNameKey, value);
            _secureStorage.UseLocalComputerCertificateStore = !string.IsNullOrEmpty(value);
        }
    }

    public string AuthenticationCertificateName
    {
        get => _keychain.GetCustomValue(AuthenticationCertificateNameKey);
        set => Store(AuthenticationCertificateNameKey, value);
    }

    public string LogLevel
    {
        get => _keychain.GetCustomValue(LogLevelKey);
        set => Store(LogLevelKey, value);
    }

    /// <summary>
    /// The configured credentials, or null; kept apart from those a session keeps (which go with
    /// its profile), the password protected with DPAPI.
    /// </summary>
    public Credentials GetCredentials()
    {
        var username = _keychain.GetCustomValue(UsernameKey);
        var password = _keychain.GetCustomValue(PasswordKey);
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            return null;
        }

        try
        {
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(password), SecureStorage.CredentialsEntropy, DataProtectionScope.CurrentUser);
            return new Credentials(username, Encoding.UTF8.GetString(plain));
        }
        catch (CryptographicException e)
        {
            Log.Warn($"The configured password cannot be read: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The secure storage gets them too, as the credentials a session of the service signs in with.
    /// The pre-logon service's go there only: its storage holds them in memory, the only way its
    /// session gets them, and nothing of the password is written.
    /// </summary>
    public void StoreCredentials(Credentials credentials)
    {
        _secureStorage.StoreCredentials(credentials, string.Empty);
        if (_secureStorage is PlapSecureStorage)
        {
            return;
        }

        var password = ProtectedData.Protect(Encoding.UTF8.GetBytes(credentials.Password), SecureStorage.CredentialsEntropy, DataProtectionScope.CurrentUser);
        Store(UsernameKey, credentials.Username);
        Store(PasswordKey, Convert.ToBase64String(password));
    }

    public void RemoveCredentials()
    {
        Store(UsernameKey, null);
        Store(PasswordKey, null);
        _secureStorage.RemoveCredentials(string.Empty);
    }

    public string StoreAuthenticationCertificate(byte[] pkcs12, string password) => _secureStorage.StoreAuthenticationCertificate(pkcs12, password);

    /// <summary>
    /// The pre-logon service works as a user's client (false) while that user's session runs.
    /// </summary>
    public void OverrideIsService(bool isService) => _isService = isService;

    /// <summary>
    /// Forgets every keychain entry of the service, the configured credentials with them, and the
    /// credentials its secure storage got from the configuration or a sign-in with it.
    /// </summary>
    public void Wipe()
    {
        Log.Info("Wiping the service configuration.");
        _keychain.Wipe();
        _secureStorage.RemoveCredentials(string.Empty);
    }

    /// <summary>
    /// A null or empty value removes the entry.
    /// </summary>
    private void Store(string key, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            _keychain.RemoveCustomValue(key);
        }
        else
        {
            _keychain.StoreCustomValue(key, value);
        }
    }
}
