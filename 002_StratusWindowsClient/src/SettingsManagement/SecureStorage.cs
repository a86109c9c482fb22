using System.Security;
using Shared.Client.Tokens;

namespace Stratus.WindowsClient.SettingsManagement;

using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Debug;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Certificate;
using Shared.Cryptography;
using Shared.Client.App.Interfaces;
using Resources;
using Shared.Cryptography.Interface.Certificate;
using Shared.Extensions;
using DpApi;

/// <summary>
/// Uses 
/// <see cref="ICertificateManager"/>
/// <see cref="Keychain"/>
/// to store authentication certificates and different type of values
/// </summary>
public class SecureStorage : ISecureStorage, ISignableSecureCertificate
{
    private const string UseLocalComputerCertificateStoreKey = "UseLocalComputerCertificateStore";

    /// <summary>
    /// Three separate DPAPI-backed files hold profiles, one-shot profile configurations and OIDC
    /// refresh tokens.
    /// </summary>
    private readonly DpApiKeychain<ProfilesDataContract> _profileStorage;
    private readonly ICertificateManager _certificateManager;
    private readonly Keychain _keychain;
    /// <summary>
    /// Fixed DPAPI entropy for every stored password. Changing it makes existing stored passwords
    /// fail to decrypt, and Decrypt then returns null.
    /// </summary>
    public static byte[] CredentialsEntropy => Encoding.UTF8.GetBytes("<credentials-entropy>");

    private readonly DpApiKeychain<ProfileConfigurationsContract> _profileConfigurationsStorage = 
        new (ProgramPaths.GetLocalProfileConfigurationsPath());
    
    private readonly DpApiKeychain<RefreshTokensContract> _refreshTokenStorage = 
        new(ProgramPaths.GetRefreshTokensPath());

    public SecureStorage(ICertificateManager certificateManager, Keychain keychain,
        string profileStorage = default)
    {
        _certificateManager = certificateManager;
        _keychain = keychain;
        _profileStorage = new DpApiKeychain<ProfilesDataContract>(profileStorage ?? ProgramPaths.GetLocalProfilePath());
    }

    public List<SecureCertificate> FetchAuthenticationCertificates()
    {
        return FetchAuthenticationCertificates(UseLocalComputerCertificateStore);
    }

    public List<SecureCertificate> FetchAuthenticationCertificates(bool useLocalComputerCertificateStore)
    {
        List<X509Certificate2> certificate2s = _certificateManager.FindAuthenticationCertificates(useLocalComputerCertificateStore);

        return 
            certificate2s
                .Select(cert => new SecureCertificate(this)
                {
                    Name = cert.GetNameInfo(X509NameType.SimpleName, false),
                    Id = cert.Thumbprint,
                    Issuer = cert.Issuer,
                    SubjectAlternativeName = CertificateManager.GetSubjectAlternativeName(cert),
                    Purpose = CertificateManager.GetPurpose(cert),
                    ValidFrom = cert.NotBefore,
                    ValidTo = cert.NotAfter,
                    Template = CertificateManager.GetTemplate(cert)
                }).ToList();
    }

    public string FetchOidcRefreshToken(string id)
    {
        return _refreshTokenStorage.Get(id);
    }
    
    public void StoreOidcRefreshToken(string id, string data)
    {
        _refreshTokenStorage.Store(id, data);
    }
    
    public void RemoveOidcRefreshToken(string id)
    {
        _refreshTokenStorage.Remove(id);
    }
    
    /// <summary>
    /// Store the onboarding cookie in the platform native keychain.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="value"></param>
    public void StoreOnBoardingCookie(string key, string value)
    {
        // Keys are lowercased on store and fetch, so lookups ignore the caller's casing.
        _keychain.StoreCustomValue(key.ToLower(), value);
    }

    /// <summary>
    /// Fetch the onboarding cookie from the platform native keychain.
    /// </summary>
    /// <param name="key"></param>
    public string FetchOnBoardingCookie(string key)
    {
        return _keychain.GetCustomValue(key.ToLower());
    }

    public SmartCardProperties GetSmartCardProperties(SecureCertificate certificate)
    {
        var cng = GetCng(certificate);

        if (cng == null)
        {
            // No CNG key was found, or the key is not RSA CNG, so no PIN is reported as needed.
            return new SmartCardProperties
            {
                PinRequired = false,
                HardwarePin = true
            };
        }

        return new SmartCardProperties
        {
            // Returns Key PIN
            PinRequired = RequirePinCng(cng),
            HardwarePin = true
        };
    }
    
    /// <summary>
    /// Sign specific data with a certificate and a reader.
    /// </summary>
    /// <param name="certificate"></param>
    /// <param name="dataToSign"></param>
    /// <param name="pin"></param>
    /// <returns></returns>
    public byte[] SignSecureCertificateDataUsingPin(SecureCertificate certificate, byte[] dataToSign, SecureString pin)
    {
        var cng = GetCng(certificate);

        if (cng == null)
        {
            return null;
        }
            
        // The PIN is sent as UTF-16 bytes set on the key handle before signing, so the provider
        // does not prompt.
        var property = new CngProperty("SmartCardPin", pin.ToByteArray(Encoding.Unicode), CngPropertyOptions.None);
        
        cng.Key.SetProperty(property);
        
        return cng.SignData(dataToSign, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
    }

    private RSACng? GetCng(SecureCertificate certificate)
    {
        var certificates = _certificateManager.FindAuthenticationCertificates(UseLocalComputerCertificateStore);
        var certificate2 = certificates.Find(certificate2 => certificate2.Thumbprint == certificate.Id);
        
        // Returns null when the thumbprint has no match or the private key is not CNG-backed RSA.
        // Callers must handle null.
        if (certificate2?.GetRSAPrivateKey() is not RSACng rsaCng)
        {
            return null;
        }

        return rsaCng;
    }

    /// <summary>
    /// Sign specific data with a certificate and a reader.
    /// Pin will be chosen from smart card by default, unless an explicit pin is supplied.
    /// MinIdp will respond with a request to ReauthenticationRequired in case the pin is incorrect.
    /// </summary>
    /// <param name="certificate"></param>
    /// <param name="dataToSign"> data to sign </param>
    /// <param name="requiresPin"> if true, the certificate smart card will prompt for a pin, if false it'll be read storage/none </param>
    /// <returns></returns>
    public byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] dataToSign, out bool requiresPin)
    {
        // Certificates are found again on each call and matched by thumbprint in the store chosen
        // by the current setting.
        var certificates = _certificateManager.FindAuthenticationCertificates(UseLocalComputerCertificateStore);
        var x509Cert = certificates.Find(certificate2 => certificate2.Thumbprint == certificate.Id);
        
        requiresPin = false;

        if (x509Cert == null)
        {
            return null;
        }

        // Keys that are not CNG go to the legacy CSP path, which alone can set requiresPin. The
        // CNG path always leaves it false.
        if (x509Cert.GetRSAPrivateKey() is not RSACng rsaCng)
        {
            return SignDataSHA512RSA(x509Cert, dataToSign, out requiresPin);
        }

        // Disposes the key handle once signing returns.
        using var _ = rsaCng;
            
        return rsaCng.SignData(dataToSign, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
    }
        
    private static readonly string SHA512OID = CryptoConfig.MapNameToOID("SHA512");
    private static readonly HashSet<string> CryptographicProvidersWithSHA512Support = new()
    {
        // This is the namespace retrieved in this code (X509Certificate.PrivateKey) => CryptographicProvider.ProviderName
        "Microsoft Enhanced RSA and AES Cryptographic Provider",

        // From MSDN https://msdn.microsoft.com/en-us/library/windows/desktop/aa386986.aspx
        "Microsoft Base Smart Card Crypto Provider",
    };


    /// <summary>
    /// Reads the UI policy of the CNG key to determine whether a PIN is required.
    /// </summary>
    private static bool RequirePinCng(RSACng cng)
    {
        // Get UI Policy byte array
        var uiDataBytes = cng.Key.GetProperty("UI Policy", CngPropertyOptions.None).GetValue();

        // Alloc UI Policy struct
        var h = GCHandle.Alloc(uiDataBytes, GCHandleType.Pinned);
        // The byte array is pinned so the address stays valid while it is read as a struct. Free
        // runs right after the copy.
        var ptrKeyUi = h.AddrOfPinnedObject();
        var uiPolicy = Marshal.PtrToStructure<CngInterop.UiPolicy>(ptrKeyUi);
        h.Free();

        // If pin required flag is set
        return uiPolicy.DwFlags != 0;
    }
    
    /// <summary>
    /// Returns a collection of one or more X.509 certificates that match the search criteria.
    /// The search includes certificates in the certificate store.
    /// </summary>
    /// <param name="certificate">The certificate that match the search criteria.</param>
    /// <returns> Raw certificate </returns>
    public byte[] FetchSecureCertificateDer(SecureCertificate certificate)
    {
        var x509Certificates = _certificateManager.FindAuthenticationCertificates(UseLocalComputerCertificateStore);

        var x509 = x509Certificates.Find(certificate2 => certificate2.Thumbprint == certificate.Id);

        return x509 == null ? null : CertificateManager.ExtractDer(x509);
    }
    
    /// <summary>
    /// Store the CA certificate in the storage platform specific.
    /// </summary>
    /// <param name="hostname"></param>
    /// <param name="base64EncodedCaCertificate"></param>
    public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate)
    {
        var data = Convert.FromBase64String(base64EncodedCaCertificate);
        _certificateManager.StoreCertificate(hostname, data);
    }
    
    /// <summary>
    /// Fetch the CA certificate in the storage platform specific.
    /// </summary>
    /// <param name="hostname"></param>
    public string FetchCaCertificate(string hostname, bool useSystemStore)
    {
        var data = _certificateManager.GetCertificate(hostname, useSystemStore);
        return data == null ? null : Convert.ToBase64String(data);
    }

    /// <summary>
    /// Store the next-CA certificate in the storage platform specific.
    /// Uses a "Next-" prefix.
    /// </summary>
    /// <param name="hostname"></param>
    /// <param name="base64EncodedCaCertificate"></param>
    public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate)
    {
        var data = Convert.FromBase64String(base64EncodedCaCertificate);
        _certificateManager.StoreCertificate("Next-" + hostname, data);
    }
    
    /// <summary>
    /// Fetch the next-CA certificate in the storage platform specific.
    /// Uses a "Next-" prefix.
    /// </summary>
    /// <param name="hostname"></param>
    public string FetchNextCaCertificate(string hostname)
    {
        var data = _certificateManager.GetCertificate("Next-" + hostname, false); 
        if (data == null)
            return null;
        return Convert.ToBase64String(data);
    }

    /// <summary>
    /// Upgrade the previous ca with the next-CA certificate.
    /// </summary>
    public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
    {
        // The next CA is read before the current one is removed. If the next CA is missing,
        // nothing changes and the hostname keeps its CA.
        var nextCaCert = FetchNextCaCertificate(hostname);
        if (nextCaCert == null)
        {
            return;
        }

        RemoveCaCertificate(hostname);
        _certificateManager.RemoveCertificate("Next-" + hostname);
        StoreCaCertificate(hostname, nextCaCert);
        _keychain.RenameKeys(previousOnBoardingPrefix, nextOnBoardingPrefix);
    }

    /// <summary>
    /// Store Client PKCS#12 in the storage platform specific.
    /// </summary>
    /// <param name="distinguishedName"></param>
    /// <param name="base64EncodedPkcs12"></param>
    public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12)
    {
        var data = Convert.FromBase64String(base64EncodedPkcs12);
        _certificateManager.StoreP12(distinguishedName, data);
    }

    /// <summary>
    /// Fetch Client PKCS#12 in the storage platform specific.
    /// </summary>
    /// <param name="distinguishedName"></param>
    public string FetchClientCertificate(string distinguishedName)
    {
        var data = _certificateManager.GetP12(distinguishedName);
        return data == null ? null : Convert.ToBase64String(data);
    }

    /// <summary>
    /// Removes Ca specified in the storage platform specific.
    /// </summary>
    /// <param name="hostname"></param>
    public void RemoveCaCertificate(string hostname)
    {
        _certificateManager.RemoveCertificate(hostname);
    }

    /// <summary>
    /// Removes Client as specified in the storage platform specific.
    /// </summary>
    /// <param name="distinguishedName"></param>
    public void RemoveClientCertificate(string distinguishedName)
    {
        _certificateManager.RemoveCertificate(distinguishedName);
    }

    /// <summary>
    /// Fetch all IDs the user has created profiles for.
    /// </summary>
    public List<string> FetchProfileIds() => _profileStorage.GetIds();

    /// <summary>
    /// Stores the profile replacing any existing with the given id.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="data"></param>
    public void StoreProfile(string id, string data) => _profileStorage.Store(id, data);

    /// <summary>
    /// Load the profile with the given id
    /// </summary>
    /// <param name="id"></param>
    public string LoadProfile(string id) => _profileStorage.Get(id);
    
    /// <summary>
    /// Remove the stored profile
    /// </summary>
    /// <param name="id"></param>
    public void RemoveProfile(string id) => _profileStorage.Remove(id);

    /// <summary>
    /// Get the built profile configurations and remove it so it's only usable once
    /// </summary>
    public virtual IEnumerable<(string configuringCollectiveIdentifier, string configurationJson)> GetAndDeleteProfileConfigurations()
    {
        // Each id is removed after being read, even when its data is empty, so entries are handed
        // out at most once. Removal happens only as the enumeration advances, so a caller that
        // stops early leaves the rest stored.
        foreach (var id in _profileConfigurationsStorage.GetIds())
        {
            var data = _profileConfigurationsStorage.Get(id);
            if (!string.IsNullOrEmpty(data))
            {
                yield return (id, data);
            }
            
            _profileConfigurationsStorage.Remove(id);
        }
    }
    
    /// <summary>
    /// Store a profile configurations string for the given configuring collective id
    /// </summary>
    /// <param name="configuringCollectiveIdentifier"></param>
    /// <param name="data"></param>
    public virtual void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data)
    {
        _profileConfigurationsStorage.Store(configuringCollectiveIdentifier, data);
    }
    
    /// <summary>
    /// Fired if any of the secure storage items has changed.
    /// Mostly used for storages that can't represent how they store data in macOS KeyChain.
    /// </summary>
    public event Action OnReload
    {
        add { /* Not needed */ }
        remove { /* Not needed */ }
    }

    /// <summary>
    /// Removes all platform-specific secure-stored in the storage platform specific.
    /// Like onboarding secrets, certificates.
    /// </summary>
    public void Wipe()
    {
        _certificateManager.Wipe();
        _keychain.Wipe();
    }
    
    /// <summary>
    /// Stores PKCS#12 bytes in the storage platform specific as a Authentication Certificate.
    /// </summary>
    public string StoreAuthenticationCertificate(byte[] p12Bytes, string password)
    {
        return _certificateManager.StoreAuthenticationP12(p12Bytes, password);
    }

    /// <summary>
    /// Whether or not to use the Computer Cert Store instead of the User Cert Store
    /// </summary>
    public bool UseLocalComputerCertificateStore
    {
        // Only used on windows
        get
        {
            // A missing or unparsable value parses to false, meaning the user store.
            bool.TryParse(_keychain.GetCustomValue(UseLocalComputerCertificateStoreKey), out bool value);
            return value;
        }
        set => _keychain.StoreCustomValue(UseLocalComputerCertificateStoreKey, value.ToString());
    }
    
    /// <summary>
    /// Fetches the PIN of the smartcard selected by the user
    /// </summary>
    /// <param name="thumbprint"></param>
    public virtual SecureString FetchCertificatePin(string thumbprint)
    {
        var stored = Keychain.GetCertificatePin(thumbprint);
        // The thumbprint is the DPAPI entropy, so a PIN decrypts only under the same thumbprint
        // and the same Windows user. Decryption failure returns null.
        return string.IsNullOrEmpty(stored) ? null : Decrypt(stored, GetPinEntropy(thumbprint))?.ToSecureString(); // use thumbprint for entropy
    }

    /// <summary>
    /// Saves the smartcard PIN for future signing use
    /// </summary>
    /// <param name="thumbprint"></param>
    /// <param name="pin"></param>
    public virtual void StoreCertificatePin(string thumbprint, SecureString pin)
    {
        var pinString = pin?.ToSystemString();
        if (pinString == null)
            return;
        // A null PIN stores nothing and leaves any earlier PIN in place.
        var pinCypher = Encrypt(pinString, GetPinEntropy(thumbprint)); // use thumbprint for entropy
        Keychain.StoreCertificatePin(thumbprint, pinCypher);
    }

    private byte[] GetPinEntropy(string id)
    {
        return Encoding.UTF8.GetBytes(id);
    }

    /// <summary>
    /// Removes the saved smartcard PIN after no longer needed
    /// </summary>
    /// <param name="thumbprint"></param>
    public virtual void RemoveCertificatePin(string thumbprint)
    {
        Keychain.RemoveCertificatePin(thumbprint);
    }

    public virtual bool HasCredentials(string profileId)
    {
        var credentials = FetchCredentials(profileId);
        return credentials != null && !credentials.IsNullOrEmpty();
    }

    /// <summary>
    /// Fetches the stored user/password credentials and decrypts the password
    /// </summary>
    public virtual Credentials? FetchCredentials(string profileId)
    {
        var credentials = Keychain.GetCredentials(profileId);
        (string user, string encryptedPassword) = credentials;
        
        // An empty stored password is returned as it is, with no decrypt attempt.
        if (string.IsNullOrEmpty(encryptedPassword))
            return credentials; // pass data through

        // if the password is not null, we can handle
        var decryptedPassword = Decrypt(encryptedPassword, CredentialsEntropy);
        // The password is null if decryption failed, for example under another Windows user.
        return new Credentials(user, decryptedPassword);
    }

    /// <summary>
    /// Stores the user/passwords as encrypted strings
    /// </summary>
    public virtual void StoreCredentials(Credentials credentials, string profileId)
    {
        var (username, password) = credentials;
        var encryptedPassword = Encrypt(password, CredentialsEntropy);
        Keychain.StoreCredentials(new Credentials(username, encryptedPassword), profileId: profileId);
    }

    /// <summary>
    /// Removes the saved user/password stored info
    /// </summary>
    /// <param name="profileId"></param>
    public virtual void RemoveCredentials(string profileId)
    {
        Keychain.RemoveCredentials(profileId);
    }
    
    #region PIN and Password cypher
    private static string Encrypt(string encryptString, byte[] entropy)
    {
        var encryptBytes = Encoding.UTF8.GetBytes(encryptString);
        // CurrentUser scope binds the ciphertext to this Windows account. A service under another
        // account cannot decrypt it.
        var encryptedData = ProtectedData.Protect(encryptBytes, entropy, DataProtectionScope.CurrentUser);
        
        return Convert.ToBase64String(encryptedData);
    }

    private static string Decrypt(string decryptString, byte[] entropy)
    {
        try
        {
            var encryptedData = Convert.FromBase64String(decryptString);
            var decryptedBytes = ProtectedData.Unprotect(encryptedData, entropy, DataProtectionScope.CurrentUser);
            
            return Encoding.UTF8.GetString(decryptedBytes);
        }
        catch (Exception e)
        {
            Log.Error($"Failed to decrypt data. Reason: {e.Message}");
            return null;
        }
    }
    #endregion
    
    /// <summary>
    /// Sign data with SHA512 and RSA using a given certificate
    /// through a <see cref="RSACryptoServiceProvider"/> key.
    /// </summary>
    /// <param name="certificate"> Defines which key to use for signing </param>
    /// <param name="data"> The data to sign </param>
    /// <param name="requiresPin"> A boolean in case a pinpad/pin is presented </param>
    private static byte[] SignDataSHA512RSA(X509Certificate2 certificate, byte[] data, out bool requiresPin)
    {
        using var provider = certificate.GetRSAPrivateKey() as RSACryptoServiceProvider;
        if (provider == null)
        {
            requiresPin = false;
            return null;
        }
            
        // https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.rsacryptoserviceprovider.signdata
        // Requires PIN since the key is not available for signing
        requiresPin = !provider.CspKeyContainerInfo.Accessible || provider.CspKeyContainerInfo.Protected; 

        // Extends using ProviderName
        // https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.rsacryptoserviceprovider.cspkeycontainerinfo
        // https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.cspkeycontainerinfo.providername?view=netcore-3.1
        if (CryptographicProvidersWithSHA512Support.Contains(provider.CspKeyContainerInfo.ProviderName))
        {
            return provider.SignData(data, SHA512OID); // string "2.16.840.1.101.3.4.2.3" or CryptoConfig.MapNameToOID("SHA512")
        }

        // Fallback: reinitialize and use PersistKeyInCsp
        // https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.rsacryptoserviceprovider.persistkeyincsp?view=netframework-4.7.2
        if (string.IsNullOrEmpty(provider.CspKeyContainerInfo.KeyContainerName))
        {
            using var cspProvider = new RSACryptoServiceProvider();
            
            try
            {
                // Will throw an exception if key is in $Computer and signing is attempted with $User.
                // Throws exception: Key not valid for use in specified state.
                var parameters = ((RSACryptoServiceProvider)certificate.GetRSAPrivateKey())!.ExportParameters(true);
                cspProvider.ImportParameters(parameters);
                return cspProvider.SignData(data, SHA512OID);
            }
            catch (CryptographicException e)
            {
                Log.Error($"Failed to sign data with given certificate. Reason: {e.Message}");
                requiresPin = false;
                return null;
            }
        }

        var csp = new CspParameters
        {
            KeyContainerName = provider.CspKeyContainerInfo.KeyContainerName,
            KeyNumber = provider.CspKeyContainerInfo.KeyNumber == KeyNumber.Exchange ? 1 : 2,
        };

        if (provider.CspKeyContainerInfo.MachineKeyStore)
        {
            // Machine keys need this flag, or the container is looked up in the user key store.
            csp.Flags = CspProviderFlags.UseMachineKeyStore;
        }
                
        // The provider reopens the existing named container. PersistKeyInCsp set to true keeps
        // disposal from deleting that key.
        using var newProvider = new RSACryptoServiceProvider(csp)
        {
            PersistKeyInCsp = true,
        };
        
        return newProvider.SignData(data, SHA512OID);
    }
}
